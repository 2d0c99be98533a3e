/*
 * Creates and updates a customer's row in the MEMBERSHIP table, using the connection and
 * transaction the caller supplies. SaveMembership inserts a row only when none exists yet for the
 * customer's account or member id. It resolves a new member id, a scheme and an expiry date before
 * the insert. UpdateMembership writes a log entry first, then overwrites the row whose MEMID
 * equals saveObj.custId. SaveMembership writes the generated id into saveObj.custId and fills a
 * missing saveMem end date, so a later UpdateMembership on the same objects targets and fills that
 * same row. Both methods report through a FunctionResponse whose status is "ok" or "error".
 */
using CustomerLibrary.Common;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using CustomerLibrary.Services;
using Dapper;
using ImsPosLibraryCore.Models;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Text.Json;
using System.Linq;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// Returns "ok" without inserting when a membership already exists. Otherwise it inserts
        /// one row and returns "error" on the first failed step, leaving the transaction for the
        /// caller to settle.
        /// </summary>
        public async Task<FunctionResponse> SaveMembership(SqlConnection con, SqlTransaction tran, Customer saveObj, MemberCustomer? saveMem, string terminal, SystemSettings settings)
        {
            // The first duplicate check matches MEMBERSHIP.ACCOUNT against saveObj.acid; a null
            // saveObj gives a null parameter, which matches no row.
            var accExt = con.ExecuteScalar<string>("SELECT ACCOUNT FROM MEMBERSHIP WHERE ACCOUNT = @ACCOUNT", new { ACCOUNT = saveObj?.acid }, tran);
            if (!string.IsNullOrEmpty(accExt))
            {
                return new FunctionResponse
                {
                    status = "ok"
                };
            }

            if (string.IsNullOrEmpty(accExt))
            {
                // The second duplicate check matches on member id, so a customer whose account
                // changed but whose custId already has a row is still not inserted twice.
                accExt = con.ExecuteScalar<string>("SELECT MEMID FROM MEMBERSHIP WHERE MEMID = @MEMID", new { MEMID = saveObj?.custId }, tran);
                if (!string.IsNullOrEmpty(accExt))
                {
                    return new FunctionResponse
                    {
                        status = "ok"
                    };
                }
            }

            var dataAccess = new CustomerDataAccess();
            var prefix = con.ExecuteScalar<string>(@"SELECT INITIAL FROM COMPANY", null, tran);
            var schemeId = string.Empty;
            // Reserves the next member id inside this transaction from the company's INITIAL
            // prefix and the terminal. Its RefNo becomes MEMID, the fallback CNO, and
            // saveObj.custId.
            var lastMemberId = dataAccess.GetNewMembershipId(prefix, con, tran, terminal);
            // An explicit SCHEMEID on the customer wins; otherwise the default scheme from SETTING
            // is used, which may itself be empty.
            schemeId = string.IsNullOrEmpty(saveObj.SCHEMEID) ? con.ExecuteScalar<string>(@"SELECT DEFAULT_MEMSCHEME_ID from SETTING", null, tran) : saveObj.SCHEMEID;
            // Converts the expiry period setting into months, e.g. a period of 2 gives 24 months.
            var validity = settings.MembershipExpiryPeriod * 12;
            // Adds the whole months first (CAST AS INT truncates), then the fractional remainder
            // as a share of the landing month's length. That length is 30 for Sep, Apr, Jun and
            // Nov, 28 or 29 for Feb by the Gregorian leap rule, and 31 otherwise. E.g. 1.5 months
            // from 10 March lands on 10 April, plus 0.5 × 30 = 15 days, giving 25 April.
            var expireDateQuery = @"SELECT DATEADD(DAY,(@monthsToAdd % 1) *
                        CASE WHEN DATEPART(MONTH,DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) IN (9,4,6,11) THEN 30.0
                        WHEN DATEPART(MONTH,DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) = 2 THEN 28.0 + CASE WHEN DATEPART(YEAR,DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) % 400 = 0 THEN 1
                        WHEN DATEPART(YEAR,DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) % 4 = 0 AND DATEPART(YEAR,DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) % 100 <> 0 THEN 1
                        ELSE 0
                        END
                        ELSE 31.0 
                        END, DATEADD(MONTH,CAST(@monthsToAdd AS INT),GETDATE())) ExpiryDate";
            // The time of day from GETDATE() is dropped so the expiry is a plain date.
            var expiryDate = con.ExecuteScalar<DateTime>(expireDateQuery,
                new { monthsToAdd = validity }, tran).Date;
            // A missing end date takes the expiry, written back so the membership update that
            // follows in the same save stores it too.
            if (saveMem != null) saveMem.membsershipEndDate ??= expiryDate;
            // Formatted as yyyy-MM-dd text for the VALIDITY column; with no saveMem the computed
            // expiry is used.
            string? memberEndDateOnly = (saveMem?.membsershipEndDate ?? expiryDate).ToString("yyyy-MM-dd");
            var member = new TMember();

            // Scheme and loyalty checks apply only when the customer is being made a member; a
            // non-member row is still inserted below, possibly with an empty scheme.
            if (saveObj.AdditionalInfo.createMember == 1)
            {

                if (String.IsNullOrEmpty(schemeId))
                {
                    return new FunctionResponse
                    {
                        status = "error",
                        result = "DEFAULT MEMBERSHIP SCHEME IS NOT CONFIGURED YET. PLS DO IT FIRST."
                    };
                }

                // With the loyalty app enabled, the member id it returns replaces the locally
                // generated RefNo, and any non-"ok" response from it aborts the save unchanged.
                if (settings.ENABLE_LOYALTY_APP == 1)
                {
                    var lastMemberIdGenerate = await GetMemInfoFromLoyalityApp(con, tran, saveObj, saveMem);
                    if (lastMemberIdGenerate.status != "ok")
                    {
                        return lastMemberIdGenerate;
                    }

                    lastMemberId.RefNo = lastMemberIdGenerate.result.ToString();
                }
                member.REG_DATE = DateTime.Today;
                member.ValidateSchemeID = schemeId;
                member.GENDER = saveMem?.gender;
                member.DOB = saveMem?.dateOfBirth;
                member.WAD = saveMem?.weddingAniversary;
                member.OFFICE = saveMem?.workingOrganization;
                member.VALIDITY = saveMem?.membsershipEndDate ?? new DateTime(0);

            }
            // Maps the customer and optional member details onto the insert's parameters. ACTIVATE
            // takes the customer status only when waste-management features are on and
            // customerInfo exists, else the ledger status. A scheme chosen on saveMem overrides
            // the resolved default. CNO falls back to the member id when no customer code was
            // given. DIV falls back to the logged-in user's division.
            var mem = new custProfile
            {
                MEMID = lastMemberId?.RefNo,
                CUSTNAME = saveObj.customerName,
                ADDRESS = saveObj.address,
                PANNO = saveObj.vatNo,
                PHONE = saveObj.phone,
                MOBILENO = saveObj.mobile,
                EMAIL = saveObj.email,
                MOBILENO_REG_IN = saveObj.mobile,
                ACTIVATE = settings.EnableWasteMgtFeatures == 1 && saveObj.customerInfo != null ? saveObj.customerInfo.CustomerStatus : saveObj.AdditionalInfo.ledgerStatus,
                ISACTIVE = saveObj.status,
                ACCOUNT = saveObj.customerPartyAccount.acid,
                REG_DATE = (saveMem?.membershipStartDate ?? DateTime.Today).Date,
                VALIDITY = memberEndDateOnly,
                ValidateSchemeID = string.IsNullOrEmpty(saveMem?.membershipScheme) ? schemeId : saveMem?.membershipScheme,
                GENDER = saveMem?.gender,
                DOB = saveMem?.dateOfBirth,
                WAD = saveMem?.weddingAniversary,
                OFFICE = saveMem?.workingOrganization,
                EDATE = DateTime.Today,
                BARCODE = saveMem?.membershipBarcode,
                DEG = saveMem?.designation,
                CNO = saveObj.customerCode == null ? lastMemberId.RefNo : saveObj.customerCode,
                HasLedger = saveObj.isCustomerLedger,
                ISMEMBER = saveObj.AdditionalInfo.createMember,
                DIV = saveObj?.customerInfo?.Branch ?? DbHelper.ConUser.userProfile.userDivision,
                CustomerType = saveObj?.customerInfo?.CustomerType,
                SALESMANID = saveObj.customerInfo?.SalesManId,
                CATEGORY = saveObj?.customerInfo?.CustomerCategory,
                trnUser=DbHelper.ConUser.user,
                Origin = DbHelper.ConUser.userProfile.userDivision
            };

            // Writing the new id back onto saveObj lets later code that keys on custId reach the
            // row inserted here.
            saveObj.custId = lastMemberId.RefNo;
            // ACCOUNT feeds both ACCOUNT and CustAccount, and STAMP is the current server time
            // stored as a float.
            var membershipQuery =
                @"INSERT INTO MEMBERSHIP(
                            MEMID, FNAME, P_STREET, PANNO, PHONE, MOBILE, EMAIL, STAMP, REGMOBILE, ACCOUNT, ISMEMBER, 
                            SCHEMEID, ACTIVATE, ISACTIVE, CustAccount, REG_DATE, EDATE, VALIDITY, GENDER, DOB, WAD, OFFICE, BARCODE, DEG, CNO,HasLedger,DIV,CustomerType,SALESMANID,CATEGORY, trnUser, Origin)
                        VALUES(
                            @MEMID, @CUSTNAME, @ADDRESS, @PANNO, @PHONE, @MOBILENO, @EMAIL, convert(float,getdate()), 
                            @MOBILENO_REG_IN, @ACCOUNT, @ISMEMBER, @ValidateSchemeID, @ACTIVATE, @ISACTIVE, @ACCOUNT, 
                            @REG_DATE, @EDATE, @VALIDITY, @GENDER, @DOB, @WAD, @OFFICE, @BARCODE, @DEG, @CNo, @HasLedger,@DIV,@CustomerType,@SALESMANID,@CATEGORY, @trnUser, @Origin)";
            var result = con.Execute(
                membershipQuery, mem, tran);

            // A zero row count is turned into an error response rather than an exception.
            if (result <= 0)
                return new FunctionResponse
                {
                    status = "error",
                    result = "Failed to create Membership"
                };


            return new FunctionResponse
            {
                status = "ok"
            };

        }

        /// <summary>
        /// Overwrites the membership row keyed by saveObj.custId. It mutates saveObj's status
        /// fields for "V" party accounts before writing them.
        /// </summary>
        public async Task<FunctionResponse> UpdateMembership(SqlConnection con, SqlTransaction tran, Customer saveObj, MemberCustomer? saveMem, SystemSettings settings)
        {
            // The edit is logged before the row is touched, within the same transaction.
            await SaveMembershipLog(tran.Connection, tran, saveObj.custId, "edit");

            // For a "V" party account that is not common, both customer and ledger status are
            // forced to 0; for a common one, status is forced to 1 and the ledger status is left
            // as given.
            if (saveObj.customerPartyAccount?.pType == "V" && saveObj.AdditionalInfo.isCommon == 0)
            {
                saveObj.status = 0; // keep customer status as pending first.
                saveObj.AdditionalInfo.ledgerStatus = 0;
            }

            if (saveObj.customerPartyAccount?.pType == "V" && saveObj.AdditionalInfo.isCommon == 1)
            {
                saveObj.status = 1; // enable status
            }

            // The scheme is resolved from the member's chosen scheme, then the customer's
            // SCHEMEID, then the SETTING default, taking the first non-empty value.
            var schemeId = saveMem?.membershipScheme;
            if (string.IsNullOrEmpty(schemeId))
            {
                schemeId = saveObj.SCHEMEID;
            }
            if (string.IsNullOrEmpty(schemeId))
            {
                schemeId = await con.QueryFirstOrDefaultAsync<string>(@"SELECT DEFAULT_MEMSCHEME_ID from SETTING", null, tran);
            }

            // A missing scheme is an error only for members. For non-members an empty string is
            // normalised to null, so SCHEMEID is cleared to NULL.
            if (string.IsNullOrEmpty(schemeId))
            {
                if (saveObj.AdditionalInfo?.createMember == 1)
                {
                    return new FunctionResponse
                    {
                        status = "error",
                        result = "Default Membership Scheme is not configured yet."
                    };
                }
                schemeId = null;
            }


            string? memberStartDateOnly = saveMem?.membershipStartDate?.ToString() ?? DateTime.Today.ToString("yyyy-MM-dd");
            var div = saveObj?.customerInfo?.Branch;
            // When both division-wise listing settings are on and waste-management features are
            // off, DIV becomes the comma-joined divisions of the party account, e.g. divisions A
            // and B give "A,B". An empty or null list falls back to the branch, and the parameter
            // below falls back further to the user's division.
            if (settings.DIVISIONWISEACLISTING == 1 && settings.DivisionWiseCustomerListing == 1 && settings.EnableWasteMgtFeatures == 0)
            {
                div = saveObj.customerPartyAccount?.divList?.Any() == true ? string.Join(",", saveObj.customerPartyAccount.divList.Select(x => x.div)) : null;
                div = div ?? saveObj?.customerInfo?.Branch;
            }
            // Every listed column is overwritten, so absent member details write NULL. That
            // includes VALIDITY when saveMem or its end date is null.
            var editmem = await con.ExecuteAsync(@"
                                    UPDATE MEMBERSHIP SET 
                                    FNAME = @customerName,
                                    P_STREET = @address,
                                    PANNO = @vatNo,
                                    PHONE = @phone,
                                    MOBILE = @mobile,
                                    EMAIL = @email,
                                    REGMOBILE = @mobile,
                                    ACTIVATE = @ledgerStatus,
                                    ISACTIVE = @status,
                                    REG_DATE = @REG_DATE,
                                    VALIDITY = @VALIDITY,
                                    GENDER = @gender,
                                    DOB = @dateOfBirth,
                                    WAD = @weddingAniversary,
                                    OFFICE = @workingOrganization,
                                    BARCODE = @membershipBarcode,
                                    DEG = @designation,
                                    EDATE = @EDATE,
                                    ISMEMBER=@ISMEMBER,
                                    HasLedger = @isCustomerLedger,
                                    STAMP = convert(float,getdate()),
                                    SCHEMEID = @membershipScheme,
                                    ACCOUNT = @acid,
                                    DIV = @div,
                                    CustomerType = @customerType,
                                    SALESMANID =@SALESMANID,
                                    CATEGORY=@CATEGORY,
                                    trnUser=@trnUser
                                    WHERE MEMID = @custId",
                new
                {
                    customerName = saveObj.customerName,
                    address = saveObj.address,
                    vatNo = saveObj.vatNo,
                    phone = saveObj.phone,
                    mobile = saveObj.mobile,
                    email = saveObj.email,
                    cNo = saveObj.customerCode,
                    ledgerStatus = settings.EnableWasteMgtFeatures == 1 && saveObj.customerInfo != null ? saveObj.customerInfo.CustomerStatus : saveObj.AdditionalInfo.ledgerStatus,
                    status = saveObj.status,
                    custId = saveObj.custId,
                    REG_DATE = memberStartDateOnly,
                    VALIDITY = saveMem?.membsershipEndDate?.ToString("yyyy-MM-dd"),
                    gender = saveMem?.gender,
                    dateOfBirth = saveMem?.dateOfBirth,
                    weddingAniversary = saveMem?.weddingAniversary,
                    workingOrganization = saveMem?.workingOrganization,
                    membershipBarcode = saveMem?.membershipBarcode,
                    designation = saveMem?.designation,
                    EDATE = DateTime.Today,
                    ISMEMBER = saveObj.AdditionalInfo.createMember,
                    membershipScheme = schemeId,
                    isCustomerLedger = saveObj?.isCustomerLedger,
                    acid = saveObj.acid,
                    div = div ?? DbHelper.ConUser.userProfile.userDivision,
                    customerType = saveObj?.customerInfo?.CustomerType,
                    SALESMANID = saveObj?.customerInfo?.SalesManId,
                    CATEGORY = saveObj?.customerInfo?.CustomerCategory,
                    trnUser=DbHelper.ConUser.user
                }, tran);

            // Status is "ok" even when no row matched custId; the affected-row count in result is
            // the only signal of that.
            return new FunctionResponse
            {
                status = "ok",
                result = editmem
            };
        }
    }
}
