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

        private async Task<FunctionResponse> PostSync(ConnectingUser conUser, string key, object? saveData, string route)
        {
            try
            {
                string URLAsText = "";
                using (var connection = new SqlConnection(conUser.userConnectionString))
                {
                    URLAsText = connection.ExecuteScalar<string>("select SaveSalesTranBaseUrl from SETTING");
                }
                var input = new ExpandoObject();
                ((IDictionary<string, object>)input)[key] = saveData;
                dynamic? saveData_ = input;
                var postData = new ExpandoObject();
                ((dynamic)postData).data = saveData_;

                using var _client = new HttpClient();
                _client.BaseAddress = new Uri(URLAsText);
                _client.DefaultRequestHeaders.Accept.Clear();
                dynamic data = JsonConvert.SerializeObject(postData);
                StringContent dataToSave;
                dataToSave = new StringContent(data, Encoding.UTF8, "application/json");
                using var response = await _client.PostAsync(route, dataToSave);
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
                return new FunctionResponse() { status = "error", result = "Failed to sync to other divisions." };
            }

        }
    }
}
