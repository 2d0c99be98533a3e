/*
 * Customer-service operations that push one party account to a remote branch-sync endpoint,
 * rebuild the account hierarchy through a stored procedure, reduce customer codes to digits, and
 * save waste-management customer detail rows. The two public methods each open their own SQL
 * connection and report the outcome as a FunctionResponse with status "ok" or "error" instead of
 * throwing. The private detail save uses only the connection and transaction it is handed, so its
 * log entry, detail write and rate save share the caller's transaction.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Dynamic;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace CustomerLibrary.Features.Customers
{   
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// Reads the sync base URL from SETTING and gathers the party's account, membership and
        /// scheme rows into one JSON body. It posts that body and maps any exception, or a
        /// non-success HTTP status, to the same error message.
        /// </summary>
        public async Task<FunctionResponse> SyncPartyMaster(string acid)
        {
            try
            {
                string baseUrl = "";
                using (SqlConnection con = new SqlConnection(GetConnectionString()))
                { 
                    // ExecuteScalar takes the first column of the first row, so a SETTING table
                    // with several rows uses whichever row the server returns first.
                    baseUrl = con.ExecuteScalar<string>("select SaveSalesTranBaseUrl from SETTING");
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        // Stops before any HTTP call when the setting is null or empty.
                        return new FunctionResponse { status = "error", result = "Sync url is not configured." };
                    }

                    dynamic data = new ExpandoObject();
                    // QueryFirstOrDefaultAsync yields null when no row matches, so an unknown acid
                    // still posts a body with partyAccount and membership set to null.
                    data.partyAccount = await con.QueryFirstOrDefaultAsync("SELECT * FROM RMD_ACLIST WHERE ACID = @acid", new { acid });
                    data.membership = await con.QueryFirstOrDefaultAsync("SELECT * FROM MEMBERSHIP WHERE ACCOUNT = @acid", new { acid });

                    // The scheme lookup runs only when a membership row exists and has a SCHEMEID.
                    // Otherwise memberScheme is never added to the ExpandoObject and is left out
                    // of the JSON entirely.
                    if (data.membership is not null && !string.IsNullOrEmpty(data.membership.SCHEMEID))
                    {
                        data.memberScheme = await con.QueryFirstOrDefaultAsync("SELECT * FROM MEMBERSCHEME WHERE SCHEMEID = @SCHEMEID", new { SCHEMEID = data.membership.SCHEMEID });
                    }

                    // Tags the payload with the division of the current user's profile as INITIAL.
                    data.INITIAL = DbHelper.ConUser.userProfile.division;

                    // Nests the gathered values under a top-level "data" property, giving JSON of
                    // the form {"data":{"partyAccount":...,"membership":...,"INITIAL":...}}.
                    dynamic body = new ExpandoObject();
                    body.data = data;

                    using var client = new HttpClient();
                    // new Uri throws on a relative or malformed setting value, and the catch below
                    // turns that into the generic sync failure. Relative resolution replaces the
                    // last segment of the base path unless the stored value ends with a slash.
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Accept.Clear();
                    var content = new StringContent(JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
                    using HttpResponseMessage response = await client.PostAsync("api/syncPartyMasterToBranchDatabase", content);

                    // A non-success HTTP status means the branch database did not take the party.
                    if (response.IsSuccessStatusCode)
                    {
                        // A successful post only writes to the console. The "ok" response is
                        // returned after the connection is disposed.
                        Console.WriteLine("Successful POST request");
                    }
                    else
                    {
                        return new FunctionResponse { status = "error", result = "Failed to sync the Party to other divisions." };
                    }
                }
                return new FunctionResponse { status = "ok", result = "Account synced successfully." };
            }
            catch (Exception){
                return new FunctionResponse { status = "error", result = "Failed to sync the Party to other divisions." };
            }
        }

        /// <summary>
        /// Runs WSP_REFRESH_ACLIST_PATHS with no parameters and returns the database error text as
        /// the result if it fails.
        /// </summary>
        public async Task<FunctionResponse> RealignPartyHierarchy()
        {
            var connectionString = GetConnectionString();
            using (IDbConnection con = new SqlConnection(connectionString))
            {
                try
                {
                    await con.ExecuteAsync("WSP_REFRESH_ACLIST_PATHS", null, null, null, CommandType.StoredProcedure);

                    return new FunctionResponse { status = "ok", result = "Party Hierarchy realigned successfully" };
                }
                catch (Exception ex)
                {
                    return new FunctionResponse { status = "error", result = ex.Message };
                }
            }
        }

        /// <summary>
        /// Removes every non-digit character, so "C-00123" becomes "00123". Null or empty input is
        /// returned unchanged, and a code with no digits becomes an empty string.
        /// </summary>
        private string GetWSMCustomerCode(string custId)
        {
            if (string.IsNullOrEmpty(custId))
                return custId;
            return Regex.Replace(custId, @"\D", "");
        }

        /// <summary>
        /// Inserts or updates the tblCustomerDetailInfo row for the customer, keyed by custId. When
        /// monthly recurring is enabled, it then delegates to SaveRateInfo, and a non-"ok" result
        /// from that save is passed back unchanged.
        /// </summary>
        private async Task<FunctionResponse> SaveCustomerDetailInfo(SqlTransaction tran, string mode, Customer customer)
        {
            try
            {
                var query = "";
                var customerInfo = customer.customerInfo.customerDetailInfo;
                // Copies custId into the detail object because Dapper binds @CustomerId from
                // customerInfo's properties.
                customerInfo.CustomerId = customer.custId;
                // Mode matching ignores case, so "Add" and "ADD" also take this branch.
                if (mode.ToLower() == "add")
                {
                    query = $@"INSERT INTO WasteManagement.tblCustomerDetailInfo
                        (CustomerId,Municipality,Street,WardNo,HouseNo,VATRetainable,TDSApplicable,MonthlyCharge,Effective_Date_AD,Enrollment_Date_AD,BillUpToDate_AD,AdditionalPhone,notPanRegistered,DiscountFrom,DiscountTo,DiscountRate)
                        VALUES
                        (@CustomerId,@Municipality,@Street,@WardNo,@HouseNo,@VATRetainable,@TDSApplicable,@MonthlyCharge,@Effective_Date_AD,@Enrollment_Date_AD,@BillUpToDate_AD,@AdditionalPhone,@notPanRegistered,@DiscountFrom,@DiscountTo,@DiscountRate)";
                }
                if (mode.ToLower() == "edit")
                {
                    // The parameter is passed as an ANSI string of length 100 to match the column
                    // type in the lookup.
                    var billUpToDateAD = await tran.Connection.ExecuteScalarAsync<DateTime?>("SELECT BillUpToDate_AD FROM WasteManagement.tblCustomerDetailInfo WHERE CustomerId=@CustomerId", new { CustomerId = new DbString { Value = customerInfo.CustomerId, Length = 100, IsAnsi = true } }, tran);

                    // A change to the bill-up-to-date is refused once any rmd_trnmain row has
                    // receiveby equal to this customer. A customer with no such rows may change it
                    // freely.
                    if (billUpToDateAD != customerInfo.BillUpToDate_AD)
                    {
                        var isBillUpToDateModified = await tran.Connection.ExecuteScalarAsync<int>(@"select Top 1 1 from rmd_trnmain where receiveby = @CustomerId", new { CustomerId = new DbString { Value = customerInfo.CustomerId, Length = 100, IsAnsi = true } }, tran);

                        // TOP 1 1 returns 1 when a matching row exists. With no row,
                        // ExecuteScalarAsync<int> gives 0, so only an existing transaction blocks
                        // the edit.
                        if (isBillUpToDateModified > 0)
                        {
                            return new FunctionResponse
                            {
                                status = "error",
                                result = "Bill upto date was modified by another user. Please reload and try again."
                            };
                        }
                    }
                    // The detail log is written before the UPDATE, so it records the row as it
                    // stood before this edit.
                    await SaveWasteManagementCustomerDetailLog(tran.Connection, tran, customerInfo.CustomerId, "edit");
                    query = $@"UPDATE WasteManagement.tblCustomerDetailInfo SET
                            Municipality=@Municipality,
                            Street=@Street,
                            WardNo=@WardNo,
                            HouseNo=@HouseNo,
                            VATRetainable=@VATRetainable,
                            TDSApplicable=@TDSApplicable,
                            MonthlyCharge=@MonthlyCharge,
                            Effective_Date_AD=@Effective_Date_AD,
                            Enrollment_Date_AD=@Enrollment_Date_AD,
                            BillUpToDate_AD=@BillUpToDate_AD,
                            AdditionalPhone=@AdditionalPhone,
                            notPanRegistered=@notPanRegistered,
                            DiscountFrom=@DiscountFrom,
                            DiscountTo=@DiscountTo,
                            DiscountRate=@DiscountRate
                            WHERE CustomerId=@CustomerId";
                }
                await tran.Connection.ExecuteAsync(query, customerInfo, tran);

                if (customerInfo.EnableMonthlyRecurring)
                {
                    var rateResult = await SaveRateInfo(tran, mode, customer);
                    if (rateResult.status != "ok")
                    {
                        return rateResult;
                    }
                }

                return new FunctionResponse { status = "ok" };
            }
            catch (Exception ex)
            {
                // Errors are returned rather than rethrown, so rolling back the transaction is
                // left to the caller.
                return new FunctionResponse { status = "error", result = ex.Message };
            }
        }
    }
}
