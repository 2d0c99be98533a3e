/*
 * Serves customer features: a due summary fetched from an external waste-management HTTP service,
 * a municipality list read from the database, balance and division lookups on a caller-supplied
 * connection, and three quick-save entry points. Each quick-save method maps its own input shape
 * onto a Customer with a party account and passes it to SaveCustomer, keeping only mode and
 * terminal from the request. Parent groups default to "PAG02" for party type "C" and "PAG01"
 * otherwise. The HTTP and database methods report failures as a FunctionResponse with status
 * "error" instead of throwing.
 */
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using Dapper;
using ImsPosLibraryCore.BusinessModels;
using ImsPosLibraryCore.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace CustomerLibrary.Features.Customers;
public partial class CustomerService : ICustomerService
{
    public async Task<FunctionResponse> GetDueSummary(string customerId)
    {
        try
        {
            using var client = new HttpClient();
            client.BaseAddress = new Uri(_configuration["WasteMgmtUrl"]);
            using var response = await client.GetAsync("GetDueSummary?customerId=" + customerId);
            // The body is parsed before the status check so that a failure body can still supply
            // the error message. A body that is not JSON throws and ends in the catch below.
            var result = JsonConvert.DeserializeObject<dynamic>(await response.Content.ReadAsStringAsync());

            // On success, hasDue and message come from the body's nested result object, and status
            // is copied from the body rather than set here.
            if (response.IsSuccessStatusCode)
                return new FunctionResponse()
                {
                    result = new WasteMgmtResponse()
                    {
                        hasDue = result.result?.hasDue,
                        message = result.result?.message,
                    },
                    status = result.status
                };

            // An empty body deserializes to null, so a 404 with no content reports the reason
            // phrase "Not Found".
            string Msg = result?.message == null ? response.ReasonPhrase : result.message;
            return new FunctionResponse() { status = "error", message = Msg };
        }
        catch (Exception ex)
        {
            // Here the exception text goes in result, whereas the non-success path above puts its
            // text in message.
            return new FunctionResponse() { status = "error", result = ex.Message };
        }
    }

    public async Task<FunctionResponse> GetMunicipalities()
    {
        try
        {
            using (SqlConnection con = new SqlConnection(GetConnectionString()))
            {
                var sql = "SELECT ID,NAME FROM WasteManagement.Municipalities order by Name";
                // Untyped QueryAsync yields dynamic rows exposing ID and NAME, sorted by name.
                var data = await con.QueryAsync(sql);
                return new FunctionResponse { status = "ok", result = data };
            }
        }
        catch (Exception ex)
        {

            return new FunctionResponse() { status = "error", result = ex.Message };
        }
    }
    /// <summary>
    /// Uses the caller's open connection without disposing it. For "C" the balance is debits minus
    /// credits, and for "V" it is the reverse. With debits of 500 and credits of 200, "C" gives 300
    /// and "V" gives -300. Any other type returns 0 without querying.
    /// </summary>
    private decimal GetBalanceAmount(SqlConnection con, object acid, string ptype)
    {
        var field = string.Empty;
        if (ptype == "C")
        {
            field = "SUM(ISNULL(DRAMNT,0) - ISNULL(CRAMNT,0))";
        }
        else if (ptype == "V")
        {
            field = "SUM(ISNULL(CRAMNT,0) - ISNULL(DRAMNT,0))";
        }
        else { return 0; }
        // The sum is rounded to two decimals and read back as a decimal. It is scoped to the
        // signed-in user's fiscal year only.
        var sql = $"SELECT CONVERT(DECIMAL(32, 2), {field}) balance FROM RMD_TRNTRAN WHERE A_ACID = @acid and phiscalid = @phiscalId";

        var balance = con.ExecuteScalar<decimal>(sql, new { acid = acid, phiscalId = DbHelper.ConUser.userProfile.PhiscalYearInfo.PhiscalID });
        return balance;
    }
    /// <summary>
    /// Takes a comma-separated list of division initials. Null or empty input returns an empty list
    /// without touching the database.
    /// </summary>
    private List<DivList> GetDivisions(SqlConnection con, string div)
    {
        var divs = new List<string>();
        if (!string.IsNullOrEmpty(div))
        {
            divs.AddRange(div.Split(','));
            // Dapper expands the list into one parameter per entry, so "A,B" becomes two values.
            // Entries are not trimmed, so "A, B" looks up " B".
            var divisions = con.Query<DivList>("SELECT initial as DIV, name as divisionName from DIVISION where initial in @divisions", new { divisions = divs }).ToList();

            return divisions;
        }
        else
        {
            return new List<DivList>();
        }
    }

    public async Task<FunctionResponse> SaveQuickCustomer(FunctionRequest<QuickCustomer> saveObject)
    {
        var ctm = saveObject.data;
        // The caller's non-empty parent below overrides this default as given, with no lookup.
        var parent = ctm.pType == "C" ? "PAG02" : "PAG01";
        if (!string.IsNullOrEmpty(ctm.parent))
        {
            parent = ctm.parent;
        }
        // LedgerAc maps only true to 1. Every other value becomes 0.
        var cust = new Customer()
        {
            customerCode = ctm.CustomerCode,
            isCustomerLedger = ctm.LedgerAc == true ? 1 : 0,
            status = ctm.STATUS,
            customerName = ctm.name,
            email = ctm.email,
            mobile = ctm.mobNo,
            phone = ctm.phoneNo,
            address = ctm.address,
            vatNo = ctm.pan,
            customerPartyAccount = new CustomerPartyAccount
            {
                pType = ctm.pType,
                parent = parent,
                type = "A"
            },
            AdditionalInfo = new AdditionalInfo { ledgerStatus = 1, supType = ctm.SUPTYPE },
            SCHEMEID = ctm.SCHEMEID

        };
        var request = new FunctionRequest<Customer>() { mode = saveObject.mode, terminal = saveObject.terminal, data = cust };
        return await SaveCustomer(request);
    }

    public async Task<FunctionResponse> SaveQuickCustomerWithParent(FunctionRequest<QuickCustomerWithParent> saveObject)
    {
        var saveObj = saveObject.data;

        //Resolve parent ACID
        string parentAcId = string.Empty;
        // Unlike SaveQuickCustomer, a supplied parent is matched against existing accounts by ACID
        // or by name.
        if (!string.IsNullOrWhiteSpace(saveObj.parent))
        {
            using var testConn = new SqlConnection(GetConnectionString());
            // An exact ACID match ranks first, then group accounts (TYPE 'G'), then others. If
            // "Sundry" is both a group's name and a ledger's name, the group's ACID wins.
            var checkSql = @"SELECT TOP 1 ACID FROM RMD_ACLIST 
                             WHERE (ACID = @parent OR ACNAME = @parent)
                             ORDER BY CASE WHEN ACID = @parent THEN 1 WHEN TYPE = 'G' THEN 2 ELSE 3 END";
            string checkParentId = await testConn.QueryFirstOrDefaultAsync<string>(checkSql, new { parent = saveObj.parent.Trim() });
            if (!string.IsNullOrEmpty(checkParentId))
            {
                parentAcId = checkParentId;
            }
            else
            {
                // With no match, the trimmed text is kept as the parent.
                parentAcId = saveObj.parent.Trim();
            }
        }

        // A parent that is blank or whitespace reaches here empty and gets the type-based default.
        if (string.IsNullOrWhiteSpace(parentAcId))
        {
            parentAcId = saveObj.pType == "C" ? "PAG02" : "PAG01";
        }

        var cust = new Customer()
        {
            customerCode = saveObj.CustomerCode,
            isCustomerLedger = saveObj.LedgerAc == true ? 1 : 0,
            status = saveObj.STATUS,
            customerName = saveObj.name,
            email = saveObj.email,
            mobile = saveObj.mobNo,
            phone = saveObj.phoneNo,
            address = saveObj.address,
            vatNo = saveObj.pan,
            customerPartyAccount = new CustomerPartyAccount
            {
                pType = saveObj.pType,
                parent = parentAcId,
                type = "A"
            },
            AdditionalInfo = new AdditionalInfo { ledgerStatus = 1, supType = saveObj.SUPTYPE },
            SCHEMEID = saveObj.SCHEMEID
        };

        var request = new FunctionRequest<Customer>()
        {
            mode = saveObject.mode,
            terminal = saveObject.terminal,
            data = cust
        };
        return await SaveCustomer(request);
    }

    /// <summary>
    /// Always saves party type "C" under "PAG02" with status 1, and carries the legacy CUSTID. No
    /// customer code, ledger flag or scheme is set.
    /// </summary>
    public async Task<FunctionResponse> saveLegacyQuickCustomer(FunctionRequest<LegacyQuickCustomer> saveObject)
    {
        var ctm = saveObject.data;
        var parent = "PAG02";
        var cust = new Customer()
        {
            custId = ctm.CUSTID,
            customerName = ctm.CUSTNAME,
            email = ctm.EMAIL,
            mobile = ctm.MOBILENO,
            phone = ctm.PHONE,
            address = ctm.ADDRESS,
            vatNo = ctm.PANNO,
            customerPartyAccount = new CustomerPartyAccount
            {
                pType = "C",
                parent = parent,
                type = "A"
            },
            AdditionalInfo = new AdditionalInfo { ledgerStatus = 1, supType = ctm.SUPTYPE },
            status = 1
        };
        var request = new FunctionRequest<Customer>() { mode = saveObject.mode, terminal = saveObject.terminal, data = cust };
        return await SaveCustomer(request);
    }
}
