using Dapper;
using System.Data;
using System.Data.SqlClient;

namespace CustomerLibrary.Common.Helpers
{
    /// <summary>
    /// Reads of the company row and the voucher sequences that the saves share.
    /// </summary>
    public static class BasicHelpers
    {
        /// <summary>The company's INITIAL, the division code written on new rows.</summary>
        public static async Task<string> getDivision(IDbConnection con)
        {
            return await con.ExecuteScalarAsync<string>("SELECT INITIAL FROM COMPANY");
        }

        public static async Task<string> getFiscalId(IDbConnection con)
        {
            return await con.ExecuteScalarAsync<string>("SELECT PHISCALID FROM COMPANY");
        }

        /// <summary>The current number of the sequence vname; 0 when it has no row yet.</summary>
        public static async Task<int> getRmdSequences(IDbConnection con, string vname, IDbTransaction tran)
        {
            return await con.ExecuteScalarAsync<int>("SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = @vname", new { vname }, tran);
        }
    }

    public static class BranchHelpers
    {
        /// <summary>The company (COMID) of the signed-in user's division.</summary>
        public static string GetUserBranchId(SqlTransaction tran)
        {
            return tran.Connection.ExecuteScalar<string>("SELECT COMID FROM DIVISION WHERE INITIAL = @division",
                new { division = DbHelper.ConUser.userProfile.division }, tran);
        }
    }

    public static class GeneralMethods
    {
        /// <summary>The Bikram Sambat date (MITI) of an AD date, from the DATEMITI calendar table.</summary>
        public static string GetBSDate(DateTime adDate, string connectionString)
        {
            using (var con = new SqlConnection(connectionString))
            {
                return con.ExecuteScalar<string>("SELECT MITI FROM DATEMITI WHERE AD = @ad", new { ad = adDate.Date });
            }
        }
    }
}
