/*
 * Pushes a user record to a remote sync endpoint whose base URL is read from the SETTING table of
 * the caller's own database. UserSync fixes the JSON key and route, and PostSync does the lookup,
 * wrapping and HTTP POST, reporting the outcome as a FunctionResponse rather than throwing.
 */
using Newtonsoft.Json;
using CustomerLibrary.Common.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ERPServer.DataAccess;
using Asp.Versioning;
using Dapper;
using System.Data.SqlClient;

namespace CustomerLibrary.Common.Helpers
{
    public class UserSyncService : IUserSyncService
    {
        public async Task<FunctionResponse> UserSync(ConnectingUser conUser, object saveData)
        {
            return await PostSync(conUser, "user", saveData, "api/syncUserMasterToBranchDatabase");
        }

        /// <summary>
        /// The request body has the shape {"data": {key: saveData}}; with key "user" the payload
        /// sits under data.user.
        /// </summary>
        private async Task<FunctionResponse> PostSync(ConnectingUser conUser, string key, object? saveData, string route)
        {
            try
            {
                string baseUrl = "";
                using (var connection = new SqlConnection(conUser.userConnectionString))
                {
                    // ExecuteScalar takes the first column of the first row, so only one SETTING
                    // row is expected to matter.
                    baseUrl = connection.ExecuteScalar<string>("select SaveSalesTranBaseUrl from SETTING");
                }
                var input = new ExpandoObject();
                ((IDictionary<string, object>)input)[key] = saveData;
                var postData = new ExpandoObject();
                ((dynamic)postData).data = input;

                using var client = new HttpClient();
                // A null or empty base URL makes the Uri constructor throw, which lands in the
                // catch and reports an error.
                client.BaseAddress = new Uri(baseUrl);
                client.DefaultRequestHeaders.Accept.Clear();
                var dataToSave = new StringContent(JsonConvert.SerializeObject(postData), Encoding.UTF8, "application/json");
                using var response = await client.PostAsync(route, dataToSave);
                // Only the status code is checked; the response body is never read.
                if (response.IsSuccessStatusCode)
                {
                    return new FunctionResponse() { status = "ok", result = "Synced successfully." };
                }
                else
                {
                    return new FunctionResponse() { status = "error", result = "Failed to sync." };
                }

            }
            catch (Exception)
            {
                // Exceptions from the database lookup, URL parsing or the network all end here
                // with the same message.
                return new FunctionResponse() { status = "error", result = "Failed to sync to other divisions." };
            }

        }
    }
}
