using System.Data.SqlClient;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using Dapper;
using GrpcCacheClientHelper.Abstractions;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        private readonly IConnectionDbInfo _connectionDbInfo;
        private readonly IConfiguration _configuration;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IGrpcCacheWriteThroughService? _grpcCacheWriteThroughService;
        private string? _connectionString;

        /// <summary>
        /// Loads the signed-in user and the company's settings into DbHelper, so every request that
        /// builds this service has them.
        /// </summary>
        public CustomerService(IConnectionDbInfo connectionDbInfo, IConfiguration configuration, IHttpContextAccessor httpContextAccessor, IGrpcCacheWriteThroughService? grpcCacheWriteThroughService = null)
        {
            _connectionDbInfo = connectionDbInfo;
            _configuration = configuration;
            _httpContextAccessor = httpContextAccessor;
            _grpcCacheWriteThroughService = grpcCacheWriteThroughService;
            GetConnectingUser();
        }

        /// <summary>
        /// The connection string of the request's company database, looked up once per service.
        /// </summary>
        public string GetConnectionString()
        {
            return _connectionString ??= _connectionDbInfo.GetInitialConnection();
        }

        /// <summary>
        /// The signed-in user with the profile from USERPROFILES, the fiscal year from COMPANY and
        /// the settings from SETTING; also stored in DbHelper.ConUser and DbHelper.settings.
        /// </summary>
        public ConnectingUser GetConnectingUser()
        {
            var conUser = new ConnectingUser
            {
                user = _httpContextAccessor.HttpContext?.User.Identity?.Name,
                userConnectionString = GetConnectionString()
            };
            using (var con = new SqlConnection(conUser.userConnectionString))
            {
                conUser.systemsettings = con.QueryFirstOrDefault<SystemSettings>("SELECT * FROM SETTING");
                conUser.userProfile = con.QueryFirstOrDefault<UserProfile>(
                    "SELECT UNAME AS username, DIVISION AS division, DIVISION AS userDivision, ISMAIN FROM USERPROFILES WHERE UNAME = @user",
                    new { conUser.user }) ?? new UserProfile { username = conUser.user };
                conUser.userProfile.PhiscalYearInfo = new PhiscalYearInfo { PhiscalID = con.ExecuteScalar<string>("SELECT PHISCALID FROM COMPANY") };
            }
            DbHelper.ConUser = conUser;
            DbHelper.settings = conUser.systemsettings;
            return conUser;
        }

        /// <summary>
        /// Result true when ledger transactions (RMD_TRNTRAN) are posted to the account: a customer
        /// (C) is named by its member id and posts to the member's account, a sub-ledger (SL) is
        /// matched on SL_ACID, any other account on A_ACID.
        /// </summary>
        public async Task<FunctionResponse> CheckTransaction(string acid, string ptype)
        {
            try
            {
                using (var con = new SqlConnection(GetConnectionString()))
                {
                    if (ptype == "C")
                    {
                        acid = await con.ExecuteScalarAsync<string>("SELECT ACCOUNT FROM MEMBERSHIP WHERE MEMID = @acid", new { acid }) ?? acid;
                    }
                    var column = ptype == "SL" ? "SL_ACID" : "A_ACID";
                    var count = await con.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM RMD_TRNTRAN WHERE {column} = @acid", new { acid });
                    return new FunctionResponse { status = "ok", result = count > 0 };
                }
            }
            catch (Exception ex)
            {
                return new FunctionResponse { status = "error", result = ex.Message };
            }
        }
    }
}
