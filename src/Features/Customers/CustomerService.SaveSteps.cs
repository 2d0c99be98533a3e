/*
 * Private save steps for a customer or vendor (a "party"), all run against a caller-owned
 * SqlConnection and SqlTransaction, which these methods never commit or roll back. PartyValidation
 * runs first, together with ValidateVatNo and the duplicate checks; the write steps then create or
 * edit the ledger account, replace bank rows, replace additional details and keep the rate
 * history. GetMemInfoFromLoyalityApp asks an external CRM endpoint about a member. Most outcomes
 * come back as a FunctionResponse with status "ok" or "error" rather than as exceptions. Several
 * steps change the passed Customer in place, such as customerCode, ISMEMBER and each bank's acid,
 * so later steps see those values.
 */
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using CustomerLibrary.Services;
using ClosedXML.Excel;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace CustomerLibrary.Features.Customers

{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// Inserts or updates one row of the customer's rate history, and closes the previous rate
        /// period first. Any exception, including a missing Effective_Date_AD (reading .Value on a
        /// null nullable throws), is caught and returned as an error carrying its message, so the
        /// caller must check status and roll back the transaction itself.
        /// </summary>
        private async Task<FunctionResponse> SaveRateInfo(SqlTransaction tran,string mode,Customer customer)
        {
            try
            {
                string query = "";
                var user = DbHelper.ConUser.userProfile.username;
                var customerDetailInfo = customer.customerInfo.customerDetailInfo;
                // Monthly charge is the only field checked before the rate object is built;
                // nothing is written when it is missing.
                if (!customerDetailInfo.MonthlyCharge.HasValue)
                {
                    return new FunctionResponse { status = "error", result="Monthly Charge is required" };
                }
                CustomerRateInfo rateInfo = new CustomerRateInfo
                {
                    RateID = customerDetailInfo.RateID,
                    customerId = customer.custId,
                    rate = customerDetailInfo.MonthlyCharge.Value,
                    effectiveFrom_AD = customerDetailInfo.Effective_Date_AD.Value,
                    createdBy = user,
                    ModifyBy = user
                };

                // A null or zero RateID means a new rate row, and any other value means an edit of
                // that existing row.
                if (rateInfo.RateID == null || rateInfo.RateID == 0)
                {
                    // The new RateID is MAX+1 over the whole table, not per customer, and it is
                    // computed inside the INSERT within the same transaction.
                    query = @"INSERT INTO WasteManagement.tblCustomerRate
                           (customerId,effectiveFrom_AD,RateID,rate,createdBy,createdOn,ModifyBy,ModifyOn)
                            VALUES
                           (@customerId,@effectiveFrom_AD,(SELECT ISNULL(MAX(RateID), 0)+1 from WasteManagement.tblCustomerRate),@rate,@createdBy,GetDate(),@ModifyBy,GetDate())";
                }
                else
                {
                    // Both reads default when no row exists: HasTransaction becomes false and the
                    // old rate becomes 0.
                    var hasTransaction = await tran.Connection.QueryFirstOrDefaultAsync<bool>("SELECT HasTransaction FROM WasteManagement.tblCustomerDetailInfo WHERE CustomerId=@custId", new { custId = customer.custId }, tran);
                    var odlrate = await tran.Connection.QueryFirstOrDefaultAsync<decimal>("SELECT rate from WasteManagement.tblCustomerRate WHERE CustomerId=@custId AND RateID=@RateID", new { RateID = rateInfo.RateID, custId = customer.custId }, tran);
                    // An unchanged rate on a customer that already has transactions returns early,
                    // so neither the row nor the previous period's end date is touched. An
                    // unchanged rate without transactions still runs the update, for example to
                    // move effectiveFrom_AD.
                    if(odlrate == rateInfo.rate)
                    {
                        if (hasTransaction)
                        {
                            return new FunctionResponse { status = "ok" };
                        }
                    }                    
                    query = @"UPDATE WasteManagement.tblCustomerRate SET
                            effectiveFrom_AD=@effectiveFrom_AD,                            
                            rate=@rate,
                            ModifyBy=@ModifyBy,
                            ModifyOn=GetDate()
                            WHERE customerId=@customerId AND RateID=@RateID";
                }
                // This must run before the INSERT. For a new rate it picks the customer's highest
                // existing RateID, and if the INSERT ran first that would be the new row itself.
                await UpdateLastEffectiveDateTo(tran, rateInfo);
                await tran.Connection.ExecuteAsync(query, rateInfo, tran);
                return new FunctionResponse { status = "ok" };
            }
            catch (Exception ex)
            {
                return new FunctionResponse { status = "error", result = ex.Message };
            }
        }
        /// <summary>
        /// Sets effectiveUpto_AD on the rate row before the given one to the day before the new
        /// rate starts. For example, a rate effective from the 15th closes the earlier row on the
        /// 14th.
        /// </summary>
        private async Task UpdateLastEffectiveDateTo(SqlTransaction tran, CustomerRateInfo rateInfo)
        {
            var lasteffectiveUpto_AD = rateInfo.effectiveFrom_AD.AddDays(-1);
            // When editing RateID 7, only rows with RateID below 7 are considered, so the row
            // being edited never closes itself. When adding, no filter is used and the latest
            // existing row is chosen.
            var q = rateInfo.RateID != null && rateInfo.RateID != 0 ? "AND RateID < @RateID" : "";
            // If the customer has no earlier rate, QueryFirstOrDefaultAsync returns 0, and the
            // following UPDATE targets RateID 0.
            var lastUpdatedRateID = await tran.Connection.QueryFirstOrDefaultAsync<decimal>("SELECT RateID from WasteManagement.tblCustomerRate WHERE CustomerId=@customerId "+q+" order by RateID desc", new { customerId = rateInfo.customerId,RateID=rateInfo.RateID }, tran);
            await tran.Connection.ExecuteAsync("UPDATE  WasteManagement.tblCustomerRate SET effectiveUpto_AD=@lasteffectiveUpto_AD WHERE  CustomerId=@customerId AND RateID=@lastUpdatedRateID", new { lasteffectiveUpto_AD, lastUpdatedRateID, customerId = rateInfo.customerId }, tran);
        }
        /// <summary>
        /// Replaces every bank row for the account: it logs the current rows, deletes all of them,
        /// then inserts the supplied list. An empty list leaves the account with no bank rows. A
        /// null list throws after the delete, inside the caller's transaction.
        /// </summary>
        private async Task SaveBankInformation(SqlConnection con, SqlTransaction tran, Customer saveObj)
        {
            SaveRmdAclistBankListLog(con, tran, saveObj.acid, "edit");
            await con.ExecuteAsync(@"DELETE FROM RMD_ACLIST_BANKLIST WHERE ACID = @ACID", new { saveObj.acid }, tran);

            foreach (var bank in saveObj.bankInformation)
            {
                // Each bank object is stamped with the party's acid so the insert parameters bind
                // to the right account. This changes the caller's objects.
                bank.acid = saveObj.acid;
                string query = @"INSERT INTO RMD_ACLIST_BANKLIST
                        (ACID, BANKCODE, BANKNAME, BANKACCOUNTNUMBER, BANKACCOUNTNAME, ISDEFAULT) 
                        VALUES (@acid, @bankCode, @bankName, @bankAccountNumber, @bankAccountName, @isDefault)";
                await con.ExecuteAsync(query, bank, tran);
            }
        }
        /// <summary>
        /// Account code uniqueness check against RMD_ACLIST. A blank customerCode skips the check
        /// and returns ok.
        /// </summary>
        private async Task<FunctionResponse> ValidateAccount(SqlConnection con, SqlTransaction tran, Customer saveObj)
        {
            string accountFilter = string.Empty;
            // With an acid, as when editing, the party's own row is excluded so that keeping its
            // current code is not reported as a duplicate.
            if (!string.IsNullOrEmpty(saveObj.acid))
            {
                accountFilter = "AND ACID <> @ACID";
            }
            if (!string.IsNullOrWhiteSpace(saveObj.customerCode))
            {
                var result = await con.QueryAsync("SELECT * FROM RMD_ACLIST WHERE accode = @accode " + accountFilter, new { accode = saveObj.customerCode, ACID = saveObj.acid }, tran);
                if (result.Any())
                {
                    return new FunctionResponse { status = "error", result = "Account code already exist." };
                }
            }
            return new FunctionResponse { status = "ok" };
        }
        /// <summary>
        /// Creates the ledger account for a new party. When the matching auto-code setting is not
        /// 2, an acid is generated, and for ledger parties it also becomes the customer code.
        /// </summary>
        private async Task<FunctionResponse> AddParty(SqlConnection con, SqlTransaction tran, SystemSettings settings, string constr, Customer saveObj, MemberCustomer saveMem, AdditionalInfo addInfo, string acid, string errorMsg, string party, string mode, string terminal)
        {
            string initial = con.ExecuteScalar<string>("SELECT INITIAL FROM COMPANY", null, tran);
            saveObj.ISMEMBER = saveObj.AdditionalInfo.createMember;

            // pType "C" is checked against AUTOCUSCODE and "V" against AUTOSUPCODE. The value 2
            // skips generation, so the supplied customerCode is used.
            if ((settings.AUTOCUSCODE != 2 && saveObj.customerPartyAccount.pType == "C") || (settings.AUTOSUPCODE != 2 && saveObj.customerPartyAccount.pType == "V"))
            {
                // Reassigning the acid parameter is visible only inside this method. The caller
                // sees the generated value only through saveObj.customerCode when isCustomerLedger
                // is 1.
                acid = getAcid(tran, initial, terminal);
                if (saveObj.isCustomerLedger == 1)
                {
                    saveObj.customerCode = acid;
                }
            }
            if (saveObj.isCustomerLedger == 1)
            {
                CustomerAccount.SaveAccount(tran, saveObj, saveObj.AdditionalInfo.isCommon, "add", terminal);
            }
            return new FunctionResponse { status = "ok", result = party + " is not Created Successfully" };
        }
        /// <summary>
        /// Edits the party's ledger account. Its behaviour is chosen by isCustomerLedger: 0
        /// deactivates the account, 1 rewrites it, and any other value changes nothing and returns
        /// ok.
        /// </summary>
        private async Task<FunctionResponse> UpdateParty(SqlConnection con, SqlTransaction tran, SystemSettings settings, string constr, Customer saveObj, MemberCustomer saveMem, AdditionalInfo addInfo, string acid, string errorMsg, string party, string mode)
        {
            // A party that is no longer a ledger is not deleted. Its row is logged, then ISACTIVE
            // is set to 0 and ACTIVATE to the supplied ledgerStatus, and the saved object is
            // returned as the result.
            if (saveObj.isCustomerLedger == 0)
            {
                CustomerAccount.SaveAccountLog(tran.Connection, tran, saveObj.acid, "edit");
                await con.ExecuteAsync("UPDATE RMD_ACLIST SET ISACTIVE = 0, ACTIVATE = @ledgerStatus WHERE ACID = @ACID", new { saveObj.acid, ledgerStatus = saveObj?.AdditionalInfo.ledgerStatus }, tran);
                return new FunctionResponse { status = "ok", result = saveObj };
            }

            // Vendors cannot be edited without a custId. The check comes after the non-ledger
            // branch, so deactivation goes ahead without one.
            if (saveObj.customerPartyAccount.pType == "V" && saveObj.custId == null)
            {
                return new FunctionResponse { status = "error", result = "Acid is required for editing vendor." };
            }

            if (saveObj.isCustomerLedger == 1)
            {
                // The account row is logged before SaveAccount overwrites it, so the log holds the
                // values from before the edit.
                CustomerAccount.SaveAccountLog(tran.Connection, tran, saveObj.acid, "edit");
                CustomerAccount.SaveAccount(tran, saveObj, saveObj.AdditionalInfo.isCommon, "edit");
            }

            return new FunctionResponse { status = "ok" };

        }
        /// <summary>
        /// Writes the credit reminder days for the account. Null details is a successful no-op,
        /// while a missing acid is an error because the row is keyed on it.
        /// </summary>
        private async Task<FunctionResponse> SaveAdditionalDetails(SqlConnection con, SystemSettings settings, string mode, SqlTransaction tran, Customer saveObj)
        {
            var details = saveObj.additionalDetails;
            if (details == null)
            {
                return new FunctionResponse { status = "ok" };
            }

            if (string.IsNullOrEmpty(saveObj.acid))
            {
                return new FunctionResponse { status = "error", result = "Account id is missing for additional details." };
            }

            // ValidateAdditionalDetails returns ok for every input, null or not, so this check
            // never stops the save.
            var result = await ValidateAdditionalDetails(details, settings);
            if (result.status != "ok")
            {
                return result;
            }

            var param = new { acid = saveObj.acid, creditRemindDays = details.creditRemindDays };
            // In edit mode the existing row is deleted and a fresh one inserted, which replaces
            // it. Any other mode, including null, only inserts. The comparison ignores case.
            if (mode?.ToLower() == "edit")
            {
                await con.ExecuteAsync("DELETE FROM RMD_ACLIST_ADDITIONALINFO WHERE ACID = @acid;", param, tran);
            }

            await con.ExecuteAsync("INSERT INTO RMD_ACLIST_ADDITIONALINFO (ACID, CreditRemindDays) VALUES (@acid, @creditRemindDays);", param, tran);
            return new FunctionResponse { status = "ok" };
        }

        /// <summary>
        /// Posts the member data to the CRM's NewMemberEndPoint and returns the "result" field of
        /// its JSON reply. Network or JSON failures are not caught here and reach the caller.
        /// </summary>
        private async Task<FunctionResponse> GetMemInfoFromLoyalityApp(SqlConnection con, SqlTransaction tran, Customer saveObj, MemberCustomer saveMem)
        {
            dynamic result = "";
            if (string.IsNullOrEmpty(saveObj.mobile.ToString()))
            {
                return new FunctionResponse { status = "error", result = "Mobile No. is required" };
            }
            // The endpoint comes from the loyalty sync settings read through the same transaction.
            // A missing settings row and an empty endpoint produce the same error.
            var loyality = GetLoyaltySyncInfo(con, tran);
            if (loyality == null)
            {
                return new FunctionResponse { status = "error", result = "CRM end point is not defined." };
            }
            var apiEndPoint = loyality.NewMemberEndPoint;
            if (string.IsNullOrEmpty(apiEndPoint))
            {
                return new FunctionResponse { status = "error", result = "CRM end point is not defined." };
            }
            // The body sent is saveMem itself, serialized with Newtonsoft.Json.
            using (var httpClient = new HttpClient())
            {
                var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(saveMem), Encoding.UTF8, "application/json");
                using (var response = await httpClient.PostAsync(apiEndPoint, content))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        result = Newtonsoft.Json.JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());
                        // The reply is read dynamically, so its shape is only checked at run time,
                        // and a reply without a "result" field yields null.
                        if (result.status != "ok")
                        {
                            // A CRM reply whose status is not "ok" is not treated as a failure. It
                            // returns status ok with the marker "ProceedConfirmation" for the
                            // caller to act on.
                            return new FunctionResponse { status = "ok", result = "ProceedConfirmation" };
                        }
                    }
                    else
                    {
                        // An HTTP failure status becomes an error prefixed with "LOYALTY APP:" and
                        // the response's reason phrase.
                        return new FunctionResponse { status = "error", result = $"LOYALTY APP: {response.ReasonPhrase}" };
                    }
                }
            }
            var functionResponse = new FunctionResponse();
            functionResponse.status = "ok";
            functionResponse.result = result.result;
            return functionResponse;
        }

        /// <summary>
        /// Runs the pre-save checks in a fixed order and returns the first failure, so later checks
        /// run only when earlier ones pass. The party argument, such as "Customer" or "Vendor", is
        /// used in messages and to choose which auto-code setting applies.
        /// </summary>
        private async Task<FunctionResponse> PartyValidation(SqlTransaction tran, SqlConnection con, FunctionRequest<Customer> saveObject, SystemSettings settings, string party)
        {
            Customer saveObj = saveObject.data;

            // An edit needs at least one identifier. Either acid or custId is enough, and the mode
            // is compared case-insensitively.
            if (saveObject.mode?.ToLowerInvariant() == "edit" && string.IsNullOrEmpty(saveObj.acid) && string.IsNullOrEmpty(saveObj.custId))
            {
                return new FunctionResponse { status = "error", result = party + " identifier is missing.", result2 = "CustId and Acid is null." };
            }

            if (!string.IsNullOrEmpty(saveObj.address) && saveObj.address.Length > 100)
            {
                return new FunctionResponse { status = "error", result = "Value for address is too long" };
            }

            // Name checks run only when a name is supplied, so a null or empty name passes here. A
            // whitespace-only name is rejected, and more than 100 characters is rejected first.
            if (!string.IsNullOrEmpty(saveObj.customerName))
            {
                if (saveObj.customerName.Length > 100)
                {
                    return new FunctionResponse { status = "error", result = "Value for " + party + " name is too long" };
                }
                else if (string.IsNullOrEmpty(saveObj.customerName.Trim()))
                {
                    return new FunctionResponse { status = "error", result = party + " name might be missing please check the values." };
                }
            }

            var validateVatResult = ValidateVatNo(tran, settings, con, saveObj, party);
            if (validateVatResult.status != "ok")
            {
                return validateVatResult;
            }

            // The DTO fills in defaults for missing parts: isOverseas becomes 0 and pType becomes
            // "C", so a party without account info is validated as a domestic customer.
            var customerValidateModel = new CustomerValidateDto
            {
                customerName = saveObj.customerName,
                custId = saveObj.custId,
                acid = saveObj.acid,
                vatNo = saveObj.vatNo,
                mobile = saveObj.mobile,
                isCustomerLedger = saveObj.isCustomerLedger,
                isOverseas = saveObj.AdditionalInfo?.isOverSeasCustomer ?? 0,
                pType = saveObj.customerPartyAccount?.pType ?? "C"
            };

            DuplicateValidationResponseDTO validationResult = await DuplicateMobileValidation(customerValidateModel, settings, con, tran);
            if (validationResult.isError)
            {
                return new FunctionResponse { status = "error", result = validationResult.messageString };
            }

            // Unlike the lines above, AdditionalInfo is read here without a null check, so a
            // missing AdditionalInfo throws rather than returning an error.
            if (saveObj.AdditionalInfo.creditDays < 0)
            {
                return new FunctionResponse { status = "error", result = "Invalid credit days." };
            }

            if (saveObj.AdditionalInfo.crLimit < decimal.Zero)
            {
                return new FunctionResponse { status = "error", result = "Invalid credit limit." };
            }

            // Code duplication is checked only for ledger parties whose code is entered by hand
            // (setting 2). Generated codes skip this check.
            if (saveObj.isCustomerLedger == 1)
            {
                if ((settings.AUTOCUSCODE == 2 && party == "Customer") || (settings.AUTOSUPCODE == 2 && party == "Vendor"))
                {
                    var duplicateAccCodeResult = await CheckDuplicateAccode(tran, con, saveObj, party);
                    if (duplicateAccCodeResult.status != "ok")
                    {
                        return duplicateAccCodeResult;
                    }
                }
            }

            return new FunctionResponse { status = "ok" };
        }

        private async Task<FunctionResponse> ValidateAdditionalDetails(AdditionalDetails details, SystemSettings settings)
        {
            if (details == null)
            {
                return new FunctionResponse { status = "ok" };
            }
            return new FunctionResponse { status = "ok" };
        }

        /// <summary>
        /// Rejects an empty code, then any other account already using it. When an acid is present,
        /// the party's own row is excluded.
        /// </summary>
        private async Task<FunctionResponse> CheckDuplicateAccode(SqlTransaction tran, SqlConnection con, Customer saveObj, string party)
        {
            string accountFilter = string.Empty;
            if (!string.IsNullOrEmpty(saveObj.acid))
            {
                accountFilter = "AND ACID <> @ACID";
            }
            if (string.IsNullOrEmpty(saveObj.customerCode))
            {
                return new FunctionResponse { status = "error", result = party + " code cannot be empty." };
            }

            // ExecuteScalarAsync returns null when no row matches, so any non-null value means
            // another account holds the code.
            var id = await con.ExecuteScalarAsync<string>("select accode from RMD_ACLIST where accode=@accode " + accountFilter, new { accode = saveObj.customerCode, ACID = saveObj?.acid }, tran);
            if (id != null)
            {
                return new FunctionResponse { status = "error", result = party + " code already exist." };
            }

            return new FunctionResponse { status = "ok" };
        }

        /// <summary>
        /// Rejects a mobile number already used by an active row in MEMBERSHIP or in RMD_ACLIST.
        /// custId is compared with MEMID and acid with ACID, so the party's own rows are excluded
        /// in each table.
        /// </summary>
        private async Task<FunctionResponse> CheckDuplicateMobileNo(SqlTransaction tran, SqlConnection con, Customer saveObj)
        {
            string membershipFilter = string.Empty;
            string accountFilter = string.Empty;
            if (!string.IsNullOrEmpty(saveObj.acid))
            {
                accountFilter = "AND ACID <> @ACID";
            }

            if (!string.IsNullOrEmpty(saveObj.custId))
            {
                membershipFilter = "AND MEMID <> @MEMID";
            }

            // Check on Membership
            var customers = await con.QueryAsync("SELECT * FROM MEMBERSHIP WHERE MOBILE = @MOBILE and ISACTIVE=1 " + membershipFilter, new { MOBILE = saveObj?.mobile, MEMID = saveObj?.custId }, tran);
            if (customers.Count() > 0)
            {
                return new FunctionResponse { status = "error", result = "Duplicate Mobile No. detected" };
            }
            // Check on RMD_ACLIST
            var rmdCustomers = await con.QueryAsync("SELECT * FROM RMD_ACLIST WHERE MOBILE = @MOBILE and ISACTIVE=1 " + accountFilter, new { MOBILE = saveObj?.mobile, ACID = saveObj?.acid }, tran);
            if (rmdCustomers.Count() > 0)
            {
                return new FunctionResponse { status = "error", result = "Duplicate Mobile No. detected" };
            }
            return new FunctionResponse { status = "ok" };
        }

        /// <summary>
        /// The VAT number may be skipped or left unchecked only for overseas parties, or for
        /// customers (pType "C") of a company whose CompanyType is B2C. Every other party needs a
        /// VAT number of exactly 9 characters.
        /// </summary>
        private FunctionResponse ValidateVatNo(SqlTransaction tran, SystemSettings settings, SqlConnection con, Customer saveObj, string party)
        {
            if (string.IsNullOrEmpty(saveObj?.vatNo))
            {
                // An empty VAT number is accepted only in those exempt cases. A domestic vendor,
                // or a customer of a non-B2C company, gets "Vat No. is required".
                if (saveObj.AdditionalInfo?.isOverSeasCustomer == 1 || (saveObj.customerPartyAccount?.pType == "C" && settings.CompanyType.ToUpper() == "B2C"))
                {
                    return new FunctionResponse { status = "ok" };
                }
                return new FunctionResponse { status = "error", result = "Vat No. is required" };
            }

            if (!string.IsNullOrEmpty(saveObj?.vatNo))
            {
                if (saveObj.AdditionalInfo?.isOverSeasCustomer != 1)
                {
                    // For example, a 10-character VAT number fails for a domestic vendor but
                    // passes for a B2C customer. The check counts characters only.
                    if (saveObj.customerPartyAccount?.pType != "C" || settings.CompanyType.ToUpper() != "B2C")
                    {
                        /* Tips:
                         * When customer is overseas or customer is B2C company then VatNo could be null or have any other digits.
                         * 
                        */
                        if (saveObj.vatNo.Length != 9)
                        {
                            return new FunctionResponse { status = "error", result = "Vat No. must be 9 digits" };
                        }
                    }
                }
            }
            return new FunctionResponse { status = "ok" };
        }
    }
}
