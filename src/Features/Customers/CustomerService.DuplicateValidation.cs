/*
 * Validates a customer or vendor before saving by counting active rows in MEMBERSHIP and
 * RMD_ACLIST that share its mobile number, VAT number or name, and turns the counts into a
 * FunctionResponse. CheckDuplicateValidation first runs DuplicateMobileValidation on the same
 * connection and merges its flags and message. It then runs the VAT rules picked by
 * EnableDuplicateVATforParty, and finally the name check. Hard failures raise an error flag and
 * soft ones raise an alert flag, and errors take priority over alerts when the response is built.
 * The file also reads loyalty sync settings stored as JSON and builds account ids from a sequence
 * row.
 */
using Asp.Versioning;
using CustomerLibrary.Common;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using Dapper;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using ImsPosLibraryCore.Models;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using StackExchange.Redis;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using static CustomerLibrary.Common.Helpers.DbHelper;
namespace CustomerLibrary.Features.Customers;

public partial class CustomerService:ICustomerService
{



/// <summary>
/// Returns status "ok" when nothing matched. It returns "error" with an empty message for a hard
/// failure, and "error" with message "confirm" when only alerts were raised. All messages are
/// joined into one string in result, in the order the checks ran.
/// </summary>
public async Task<FunctionResponse> CheckDuplicateValidation(CustomerValidateDto param)
{
    // isError means the save must be refused. isAlert means the user may confirm and go on.
    bool isError = false;
    bool isAlert = false;
    StringBuilder message = new("");
    string filterAcid = string.Empty;
    string filterMemid = string.Empty;
    // When the record already exists, these filters leave its own row out of every count so it
    // cannot match itself. Empty ids mean a new record, so no row is left out.
    if (!string.IsNullOrEmpty(param?.acid))
    {
        filterAcid = @"AND ACID <> @ACID";
    }
    if (!string.IsNullOrEmpty(param?.custId))
    {
        filterMemid = @"AND MEMID <> @MEMID";
    }

    if (param == null)
        return new FunctionResponse { status = "error", result = "Party Details Missing" };

    // Any pType other than "C", in any case, is treated as a Vendor. This includes null.
    var party = param.pType?.ToUpper() == "C" ? "Customer" : "Vendor";
    using var con = new SqlConnection(GetConnectionString());
    try
    {
        var settings = DbHelper.settings;

        // The mobile check always runs first. Its result is merged before any VAT check can jump
        // to skip, so its messages are never lost.
        var response = await DuplicateMobileValidation(param, settings, con);


        // Flags are only ever raised here, never cleared.
        if (!isAlert)
            isAlert = response.isAlert;
        if (!isError)
            isError = response.isError;
        if (!string.IsNullOrEmpty(response.messageString))
            message.Append(response.messageString);

        // B2B companies and every vendor must supply a VAT number unless isOverseas is nonzero.
        // Jumping to skip bypasses all VAT duplicate checks, but the name check below still runs.
        if ((settings.CompanyType.ToUpper() == "B2B" || party == "Vendor") && string.IsNullOrEmpty(param?.vatNo) && param?.isOverseas == 0)
        {
            isError = true;
            message.Append("VAT Number is mandatory. ");
            goto skip;
        }





        // Mode 0: any active row with the same VAT number is an error, whatever its name.
        // MEMBERSHIP is checked first, and RMD_ACLIST is queried only when MEMBERSHIP has no
        // match.
        if (settings.EnableDuplicateVATforParty == 0)
        {
            if (!string.IsNullOrEmpty(param?.vatNo)  && param?.isOverseas == 0)
            {
                var dupVat = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND PANNO = @vatno 
                """ + filterMemid, new { vatno = param?.vatNo, acid = param?.acid, memid = param?.custId });
                if (dupVat > 0)
                {
                    isError = true;
                    message.Append($"Duplicate VAT Number '{param?.vatNo}' detected. ");
                    goto skip;
                }
                else
                {
                    var dupVat2 = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND VATNO = @vatno 
                """ + filterAcid, new { vatno = param?.vatNo, acid = param?.acid });
                    if (dupVat2 > 0)
                    {
                        isError = true;
                        message.Append($"Duplicate VAT Number '{param?.vatNo}' detected. ");
                        goto skip;
                    }
                }
            }
        }

        // Mode 1: the same name with the same VAT is an error, and the same VAT under another name
        // is an alert. The error branch does not jump, so both messages can be added. For example,
        // input A/123 against existing rows A/123 and B/123 gives an error plus an alert, and the
        // error wins at return.
        if (settings.EnableDuplicateVATforParty == 1)
        {
            if (!string.IsNullOrEmpty(param?.vatNo) && param?.isOverseas == 0)
            {
                var dupNameVat = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND ISACTIVE = 1 AND FNAME = @name AND PANNO = @vatno 
                """ + filterMemid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, memid = param?.custId });

                // RMD_ACLIST is consulted only when MEMBERSHIP had no name and VAT match.
                if(dupNameVat == 0)
                {
                    var dupNameVat2 = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND ACNAME = @name AND VATNO = @vatno 
                """ + filterAcid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, acid = param?.acid });

                    if(dupNameVat2 > 0)
                    {
                        isError = true;
                        message.Append($"Name '{param?.customerName?.Trim()}' with VAT number '{param?.vatNo}' is already registered. ");
                    }
                }
                else
                {
                    isError = true;
                    message.Append($"Name '{param?.customerName?.Trim()}' with VAT number '{param?.vatNo}' is already registered. ");
                }

                var dupVat = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND FNAME <> @name AND PANNO = @vatno 
                """ + filterMemid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, memid = param?.custId });
                // Same pattern for a VAT number held under a different name, which ends the VAT
                // checks with an alert.
                if (dupVat == 0)
                {
                    var dupVat2 = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND ACNAME <> @name AND VATNO = @vatno 
                """ + filterAcid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, acid = param?.acid });
                    if (dupVat2 > 0)
                    {
                        isAlert = true;
                        message.Append($"VAT number '{param?.vatNo}' is already registered with different name. ");
                        goto skip;
                    }
                }
                else
                {
                    isAlert = true;
                    message.Append($"VAT number '{param?.vatNo}' is already registered with different name. ");
                    goto skip;
                }
            }
        }

        // Mode 2: the same name, VAT and address in RMD_ACLIST is an error. The same name and VAT
        // in MEMBERSHIP is only an alert, and only when no location match was found. A VAT number
        // under a different name is an alert, and nothing here jumps to skip.
        if (settings.EnableDuplicateVATforParty == 2)
        {
            if (!string.IsNullOrEmpty(param?.vatNo) && param?.isOverseas == 0)
            {
                var duplicateNameVatCheckOnMembership = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND FNAME = @name AND PANNO = @vatno 
                """ + filterMemid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, memid = param?.custId });

                // The input address is trimmed and null becomes an empty string. ISNULL on ADDRESS
                // then lets a missing input address match stored rows whose address is null or
                // empty.
                var dupNameVatLocation = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND ACNAME = @name AND VATNO = @vatno AND ISNULL(ADDRESS,'') = @address 
                """ + filterAcid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, address = param?.address?.Trim() ?? string.Empty, acid = param?.acid });

                if (dupNameVatLocation > 0)
                {
                    isError = true;
                    message.Append($"Name '{param?.customerName?.Trim()}' with VAT number '{param?.vatNo}' at this location is already registered. ");
                }
                else
                {
                    if (duplicateNameVatCheckOnMembership > 0)
                    {
                        isAlert = true;
                        message.Append($"Name '{param?.customerName?.Trim()}' with VAT number '{param?.vatNo}' is already registered.");
                    }
                }

                // Both counts of this different-name check are run before deciding. The message is
                // added once if either table has a match.
                var dupVat = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND FNAME <> @name AND PANNO = @vatno 
                """ + filterMemid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, memid = param?.custId });
                if (dupVat == 0)
                {
                    var dupVat2 = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND ACNAME <> @name AND VATNO = @vatno 
                """ + filterAcid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, acid = param?.acid });
                    if (dupVat2 > 0)
                    {
                        isAlert = true;
                        message.Append($"VAT number '{param?.vatNo}' is already registered with different name. ");
                    }
                }
                else
                {
                    isAlert = true;
                    message.Append($"VAT number '{param?.vatNo}' is already registered with different name. ");

                }
            }
        }
    // Every VAT goto lands here, so the name check is reached on all paths that do not throw.
    skip:;

        // A missing name is always an error. Duplicate names are checked only for vendors or B2B
        // companies, so B2C customers may share a name.
        if (string.IsNullOrEmpty(param?.customerName))
        {
            isError = true;
            message.Append($"{party} Name is mandatory. ");
        }
        else if (party == "Vendor" || settings.CompanyType.ToUpper() == "B2B")
        {
            // The name is trimmed before comparing. MEMBERSHIP is checked first, and RMD_ACLIST
            // only when MEMBERSHIP has no match.
            var dupNameMem = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 AND FNAME = @name 
                """ + filterMemid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, memid = param?.custId });
            if (dupNameMem == 0)
            {
                var dupNameAC = await con.ExecuteScalarAsync<int>("""
                    SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 AND ACNAME = @name 
                """ + filterAcid, new { name = param?.customerName?.Trim(), vatno = param?.vatNo, acid = param?.acid });
                if (dupNameAC > 0)
                {
                    isError = true;
                    message.Append($"Duplicate Name '{param?.customerName?.Trim()}' detected. ");
                }
            }
            else
            {
                isError = true;
                message.Append($"Duplicate Name '{param?.customerName?.Trim()}' detected. ");
            }
        }

        // Errors are checked before alerts, so a request with both returns the hard error.
        if (isError)
            return new FunctionResponse { status = "error", result = message.ToString(), message = "" };

        // Alerts reuse status "error". The caller tells them apart by message "confirm".
        if (isAlert)
            return new FunctionResponse { status = "error", result = message.ToString(), message = "confirm" };

        return new FunctionResponse { status = "ok" };


    }
    catch (Exception e)
    {
        // Any exception, such as a failed connection or query, comes back as an error response
        // carrying the exception text instead of being thrown.
        return new FunctionResponse { status = "error", result = e.Message };
    }

}


/// <summary>
/// Runs the mobile number rules for customers and returns the flags plus the text appended to
/// response.message. The optional transaction lets the queries run inside a caller's transaction.
/// The party argument must not be null, because its members are read without a null check.
/// </summary>
private async Task<DuplicateValidationResponseDTO> DuplicateMobileValidation(CustomerValidateDto party, SystemSettings settings, SqlConnection con, SqlTransaction tran = null)
{

    var response = new DuplicateValidationResponseDTO();
    string filterMemid = string.Empty;
    string filterAcid = string.Empty;
    // Excludes the record being edited, in the same way as in CheckDuplicateValidation.
    if (!string.IsNullOrEmpty(party.acid))
    {
        filterAcid = @"AND acid <> @acid";
    }
    if (!string.IsNullOrEmpty(party.custId))
    {
        filterMemid = @"AND memid <> @memid";
    }
    // Vendors, and customers when mobile validation is disabled, skip every check and get an empty
    // response.
    if (party.pType?.ToUpperInvariant() == "C" && !settings.DisableCustomerMobileNoValidation)
    {
        // A whitespace-only mobile counts as missing here.
        if (settings.CompulsoryMobileNoInput && string.IsNullOrWhiteSpace(party.mobile))
        {
            response.isError = true;
            response.message.Append("Mobile Number is mandatory for Customer. ");
        }

        string mobileFilter = string.Empty;

        // When a mobile is compulsory, nulls compare equal to empty strings. Otherwise only rows
        // with a non-blank stored mobile equal to the input can match.
        if (settings.CompulsoryMobileNoInput)
        {
            mobileFilter = @"AND isnull(MOBILE,'') = isnull(@mobile, '')";
        }
        else
        {
            mobileFilter = @"AND NULLIF(LTRIM(RTRIM(MOBILE)), '') IS NOT NULL AND MOBILE = @mobile";
        }




        // With an empty mobile no query runs, so the compulsory-mobile error is the only possible
        // output.
        if (!string.IsNullOrEmpty(party.mobile))
        {
            // A row with both the same name and the same mobile, in either table, is a hard error.
            var memSameName = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 " + mobileFilter + " AND FNAME = @name " + filterMemid,
                new
                {
                    name = party.customerName?.Trim(),
                    mobile = party.mobile?.Trim(),
                    party.acid,
                    memid = party.custId
                }, tran);

            var acSameName = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 " + mobileFilter + " AND ACNAME = @name " + filterAcid,
                new
                {
                    name = party.customerName?.Trim(),
                    mobile = party.mobile?.Trim(),
                    party.acid,
                    memid = party.custId
                }, tran);

            if (memSameName > 0 || acSameName > 0)
            {
                response.isError = true;
                response.message.Append($"Customer with Name '{party.customerName?.Trim()}' and Mobile Number '{party.mobile?.Trim()}' already exists.");
            }



            // These counts ignore the name, so a same-name match is counted again here. With
            // AllowDuplicateCustomerMobileNo at 0 that gives both messages. For example, an
            // existing row Ravi/9800 against input Ravi/9800 yields the name-and-mobile message
            // plus the duplicate mobile message.
            var memDup = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM MEMBERSHIP WHERE ISACTIVE = 1 " + mobileFilter + " " + filterMemid,
                new
                {
                    mobile = party.mobile?.Trim(),
                    name = party.customerName?.Trim(),
                    party.acid,
                    memid = party.custId
                }, tran);

            var dup = await con.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM RMD_ACLIST WHERE ISACTIVE = 1 " + mobileFilter + " " + filterAcid,
                new
                {
                    mobile = party.mobile?.Trim(),
                    name = party.customerName?.Trim(),
                    party.acid,
                    memid = party.custId
                }, tran);

            if (memDup > 0 || dup > 0)
            {
                // Setting 0 forbids shared mobiles outright. Any other value downgrades a
                // mobile-only match to an alert, though an earlier name-and-mobile error still
                // stands.
                if (settings.AllowDuplicateCustomerMobileNo == 0)
                {
                    response.isError = true;
                    response.message.Append($"Duplicate Mobile Number '{party.mobile?.Trim()}' detected. ");
                }
                else
                {
                    // A whitespace-only mobile that got this far raises no alert.
                    if (!string.IsNullOrWhiteSpace(party.mobile))
                    {
                        response.isAlert = true;
                        response.message.Append($"Duplicate Mobile Number '{party.mobile?.Trim()}'");
                    }
                    
                }
            }
        }

    }
    




    return response;
}




/// <summary>
/// Reads the LoyaltySyncInfo column from the first row of setting. A null column gives null, and
/// any other text is parsed as JSON into LoyaltySyncInfo.
/// </summary>
private LoyaltySyncInfo? GetLoyaltySyncInfo(IDbConnection con, SqlTransaction tran = null)
{
    var lySyncInfo = con.QueryFirstOrDefault("select LoyaltySyncInfo from setting", transaction: tran);
    if (lySyncInfo.LoyaltySyncInfo == null)
        return null;

    return JsonConvert.DeserializeObject<LoyaltySyncInfo?>(lySyncInfo.LoyaltySyncInfo);
}


    /// <summary>
    /// Builds an account id from "PA", the branch and the current Account sequence number. For
    /// example, branch "01" with Curno 57 gives "PA0157". The sequence is only read here, not
    /// advanced.
    /// </summary>
    public string getAcid(SqlTransaction tran, string branch, string terminal)
    {
        var curno = tran.Connection.ExecuteScalar<int>("select Curno from RMD_SEQUENCES where vName='Account'", transaction: tran);
        String Acid = "PA" + branch + curno;


        // When the web terminal option is on and a terminal is given, the terminal replaces the
        // branch. For example, terminal "T2" with Curno 57 gives "PAT257".
        if (settings.enableWebTerminal && (!string.IsNullOrEmpty(terminal)))
        {
            Acid = "PA" + terminal + curno;
        }

        return Acid;
    }


}
