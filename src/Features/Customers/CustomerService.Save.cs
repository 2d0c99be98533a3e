/*
 * Saves a customer, vendor or chart-of-account record inside one SQL transaction, then pushes the
 * saved account to a cache. SaveCustomer takes one of two branches on customerPartyAccount.pType.
 * "C" or "V" goes through party validation, add or update, membership, optional detail, document,
 * contact, shipping, bank, sales-target, additional-detail and email steps. Any other value goes
 * through account validation and CustomerAccount.SaveAccount. Each step returns a status, and the
 * first one that is not "ok" ends the save without a commit. After the commit, SyncPartyMaster and
 * SyncAccountToGrpcCacheAsync read the account by acid, so they see only committed data.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using CustomerLibrary.Services;
using Dapper;
using ImsPosLibraryCore.Models;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using GrpcCacheClientHelper.Abstractions;
using WebPos.AccountCache.Grpc;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// Returns status "ok" with a success message in result and the saved object in result2.
        /// Otherwise it returns status "error" with the message from the step that failed.
        /// </summary>
        public async Task<FunctionResponse> SaveCustomer(FunctionRequest<Customer> saveObject)
        {
            // These reads use null-conditional access so they are safe before the null check
            // below, which turns away a request with no data. A missing AdditionalInfo gets as far
            // as the transaction, whose catch reports it.
            string mode = saveObject?.mode;
            string terminal = saveObject?.terminal;
            var saveObj = saveObject?.data;
            if (saveObj == null)
            {
                return new FunctionResponse
                {
                    status = "error",
                    result = "Object is null"
                };
            }
            // errorMsg and acid are handed to AddParty and UpdateParty by value, so changes made
            // there do not come back here. errorMsg is later reused as an out target.
            string errorMsg = string.Empty;
            string query = string.Empty;
            string? acid = string.Empty;
            string constr = GetConnectionString();
            // settings is the shared static DbHelper.settings, so every flag tested below is
            // global rather than specific to this request.
            var settings = DbHelper.settings;
            AdditionalInfo addInfo = saveObj.AdditionalInfo;
            MemberCustomer? saveMem = addInfo?.membershipInfo;
            // Every early return inside the try skips Commit. Disposing the connection at the end
            // of this using block then ends the open transaction without committing it.
            using (SqlConnection con = new SqlConnection(constr))
            {
                con.Open();
                SqlTransaction tran = con.BeginTransaction();
                try
                {
                    // With central master creation on and a CentralDb name set, every statement on
                    // con from here on runs against that database.
                    if (settings.EnableCentralMasterCreation == 1 && !string.IsNullOrEmpty(settings.CentralDb))
                    {
                        con.ChangeDatabase(settings.CentralDb);
                    }
                    string party = string.Empty;
                    // Only pType "V" or "C" takes the party branch. A null customerPartyAccount,
                    // or any other pType, falls through to the chart-of-account branch.
                    if (saveObj.customerPartyAccount?.pType == "V" || saveObj.customerPartyAccount?.pType == "C")
                    {
                        // party is "Customer" for "C" and "Vendor" for "V". It feeds the success
                        // message and the activity-log screen name.
                        party = saveObj.customerPartyAccount.pType == "C" ? "Customer" : "Vendor";
                        // An empty or null acType is defaulted to "PA" before validation runs. The
                        // parent defaults below are applied only after validation.
                        if (string.IsNullOrEmpty(saveObj.customerPartyAccount.acType))
                        {
                            saveObj.customerPartyAccount.acType = "PA";
                        }

                        var partyValidationResult = await PartyValidation(tran, con, saveObject, settings, party);
                        if (partyValidationResult.status != "ok") return partyValidationResult;

                        if (saveObj.customerPartyAccount?.pType == "C")
                        {
                            // A customer gets the default parent only when it carries a ledger and
                            // no parent was supplied.
                            if (saveObj.isCustomerLedger == 1 && string.IsNullOrEmpty(saveObj.customerPartyAccount.parent))
                            {
                                saveObj.customerPartyAccount.parent = "PAG02";
                            }
                        }
                        else if (saveObj.customerPartyAccount?.pType == "V")
                        {
                            // Vendors are always forced to have a ledger, so the ledger-only steps
                            // further down always run for them.
                            saveObj.isCustomerLedger = 1;
                            if (string.IsNullOrEmpty(saveObj.customerPartyAccount.parent))
                            {
                                saveObj.customerPartyAccount.parent = "PAG01";
                            }
                        }

                        // Mode is matched after ToLower, so "Add", "ADD" and "add" all select the
                        // add path.
                        if (mode.ToLower() == "add")
                        {
                            var addPartyResult = await AddParty(con, tran, settings, constr, saveObj, saveMem, addInfo, acid, errorMsg, party, mode, terminal);
                            if (addPartyResult.status != "ok") return addPartyResult;
                        }
                        else if (mode.ToLower() == "edit")
                        {
                            var updateResult = await UpdateParty(con, tran, settings, constr, saveObj, saveMem, addInfo, acid, errorMsg, party, mode);
                            if (updateResult.status != "ok") return updateResult;
                        }
                        else
                        {
                            return new FunctionResponse
                            {
                                status = "error",
                                result = "Invalid mode"
                            };
                        }

                        // Customers always reach this block. Vendors reach it only when
                        // AdditionalInfo.isCommon is non-zero. Because of short-circuiting,
                        // isCommon is read only for vendors.
                        if (saveObj.customerPartyAccount?.pType != "V" || saveObj.AdditionalInfo.isCommon != 0)
                        {
                            var membershipResult = await SaveMembership(con, tran, saveObj, saveMem, terminal, settings);
                            if (membershipResult.status != "ok") return membershipResult;
                            if (settings.EnableWasteMgtFeatures == 1 && saveObj.customerInfo != null)
                            {
                                var customerDetailInfoResult = await SaveCustomerDetailInfo(tran, mode, saveObj);
                                if (customerDetailInfoResult.status != "ok") return customerDetailInfoResult;
                                // The waste-management customer code is looked up by custId after
                                // the detail info has been saved within this transaction.
                                saveObj.wsmCustomerCode = GetWSMCustomerCode(saveObj.custId);

                                // With auto customer codes on, a ledger party's account code is
                                // overwritten with the waste-management code. This happens only
                                // when both acid and that code are non-empty.
                                if (DbHelper.settings.AUTOCUSCODE == 1 && saveObj.isCustomerLedger == 1 && !string.IsNullOrEmpty(saveObj.acid) && !string.IsNullOrEmpty(saveObj.wsmCustomerCode))
                                {
                                    await con.ExecuteAsync("update rmd_aclist set accode = @wsmCustomercode where acid = @acid", new { wsmCustomercode = saveObj.wsmCustomerCode, acid = saveObj.acid }, tran);
                                }
                            }
                        }

                        // Unlike SaveMembership, this runs for every party type, whether or not
                        // the vendor condition above passed.
                        var partyMembership = await UpdateMembership(con, tran, saveObj, saveMem, settings);
                        if (partyMembership.status != "ok") return partyMembership;

                        if (settings.EnableDocumentUploadInParty == 1 || settings.EnableWasteMgtFeatures == 1)
                        {
                            // An empty or null acid falls back to custId as the key the uploaded
                            // documents are filed under.
                            string documentKey = string.IsNullOrEmpty(saveObj.acid) ? saveObj.custId : saveObj.acid;
                            SaveFileNameForDocumentUpload(tran, saveObj.documentUpload, documentKey, mode);
                        }

                        // Contact person, shipping addresses, bank details, sales target and
                        // additional details are saved only for parties that have a ledger.
                        if (saveObj.isCustomerLedger == 1)
                        {
                            if (settings.AdditionalInfoCompulsoryInPartyMaster == 1 && saveObj.isCustomerLedger == 1)
                            {
                                // A null contactPerson skips this step entirely. Only a false
                                // return from SaveContactPerson fails the save.
                                if (saveObj.contactPerson != null && !SaveContactPerson(constr, saveObj.contactPerson, saveObj.acid, tran))
                                {
                                    return new FunctionResponse
                                    {
                                        status = "error",
                                        result = "Failed to save contact person"
                                    };
                                }
                            }


                            if (settings.EnableShippingAddress == 1)
                            {
                                if (saveObj.shippingAdresses != null)
                                {
                                    if (saveObj.shippingAdresses.Count > 0)
                                    {
                                        // Every shipping address is stamped with the party's acid
                                        // before saving, so each one is filed under the same
                                        // account.
                                        saveObj.shippingAdresses.ForEach(x =>
                                        {
                                            x.acid = saveObj.acid;
                                        });

                                        // The out errorMsg from the location save becomes the
                                        // error result returned to the caller.
                                        if (!saveCustomerLocationFromCustomerProfile(tran, mode, saveObj.shippingAdresses, out errorMsg))
                                        {
                                            return new FunctionResponse
                                            {
                                                status = "error",
                                                result = errorMsg
                                            };
                                        }
                                    }
                                }
                            }


                            // Bank details are saved only when online payment is enabled and at
                            // least one bank entry is present.
                            if (settings.enableOnlinePayment == 1 && saveObj.bankInformation != null && saveObj.bankInformation.Count > 0)
                            {
                                await SaveBankInformation(con, tran, saveObj);
                            }

                            if (settings.ENABLESALES_TARGET == 1 && saveObj.salesTarget != null)
                            {
                                // The sales target takes the party's acid only when it arrives
                                // without one. An acid that was already set is kept.
                                if (saveObj.salesTarget.acid == null)
                                {
                                    saveObj.salesTarget.acid = saveObj.acid;
                                }
                                if (!saveSalesTarget(tran, saveObj.salesTarget))
                                {
                                    return new FunctionResponse
                                    {
                                        status = "error",
                                        result = "Failed to update sales target"
                                    };
                                }
                            }

                            var additionalDetailsResult = await SaveAdditionalDetails(con, settings, mode, tran, saveObj);
                            if (additionalDetailsResult.status != "ok") return additionalDetailsResult;
                        }

                        //save Email ids
                        if (settings.EnableTrnWiseEmailingFeatures)
                        {
                            // The out errorMsg is not returned here; the caller gets a fixed
                            // message instead.
                            if (!SavePartyEmails(tran, mode, saveObj, out errorMsg))
                            {
                                return new FunctionResponse
                                {
                                    status = "error",
                                    result = "Failed to save emails configuration"
                                };
                            }
                        }

                        // The activity-log payload is a JSON object with CustomerId and accountID.
                        // It is written through tran, before the commit.
                        var activityLogdataObj = Newtonsoft.Json.JsonConvert.SerializeObject(new { CustomerId = saveObj.custId, accountID = saveObj.acid });
                        SetUserActivityLogCL(DbHelper.ConUser.user, tran, Session.SessionId, $"{party} Profile", mode, activityLogdataObj);
                        // Despite its name, query holds the success message returned in result,
                        // not SQL.
                        query = $"{party} saved successfully.";
                    }
                    else
                    {
                        //ChartOfAccount
                        var validateResult = await ValidateAccount(con, tran, saveObj);

                        if (validateResult.status != "ok")
                        {
                            return validateResult;
                        }

                        if (mode.ToLower() == "add")
                        {
                            // A return of zero or less from SaveAccount is treated as failure.
                            // Only the add call passes terminal.
                            if (CustomerAccount.SaveAccount(tran, saveObj, 0, "add", terminal) <= 0)
                            {
                                return new FunctionResponse
                                {
                                    status = "error",
                                    result = "Failed to create Chart Of Account."
                                };
                            }
                        }
                        else if (mode.ToLower() == "edit")
                        {
                            // The account log is written through the same transaction before
                            // SaveAccount updates the row.
                            CustomerAccount.SaveAccountLog(tran.Connection, tran, saveObj.acid, "edit");
                            if (CustomerAccount.SaveAccount(tran, saveObj, 0, "edit") <= 0)
                            {
                                return new FunctionResponse
                                {
                                    status = "error",
                                    result = "Failed to update Chart Of Account."
                                };
                            }
                        }
                        else
                        {
                            return new FunctionResponse
                            {
                                status = "error",
                                result = "Invalid mode"
                            };
                        }
                        var activityLogdataObj = Newtonsoft.Json.JsonConvert.SerializeObject(new { CustomerId = saveObj.custId, accountID = saveObj.acid });
                        SetUserActivityLogCL(DbHelper.ConUser.user, tran, Session.SessionId, "Chart of Account", mode, activityLogdataObj);
                        query = "Chart Of Accounts is saved Successfully";
                    }

                    // The commit is reached only after every step in the chosen branch returned
                    // "ok".
                    tran.Commit();

                    // Customers without a ledger are not synced to the party master
                    if (!(saveObj.customerPartyAccount?.pType == "C" && saveObj.isCustomerLedger == 0))
                    {
                        SyncPartyMaster(saveObj.acid);
                    }

                    // Sync updated account to grpc-cache (fire-and-forget style)
                    SyncAccountToGrpcCacheAsync(saveObj.acid);

                    // result2 carries saveObj as modified during the save, including defaults such
                    // as acType, parent, isCustomerLedger and wsmCustomerCode.
                    return new FunctionResponse
                    {
                        status = "ok",
                        result = query,
                        result2 = saveObj
                    };
                }
                catch (Exception ex)
                {

                    // Any exception thrown inside the try rolls back the transaction, and the
                    // exception's message is returned as the error result.
                    tran.Rollback();
                    return new FunctionResponse
                    {
                        status = "error",
                        result = ex.Message
                    };
                }
            }

        }

        /// <summary>
        /// Reads one RMD_ACLIST row by acid, maps it into an AccountDto and upserts it through the
        /// gRPC cache write-through service. Any failure leaves the cache untouched and is not
        /// reported to the caller.
        /// </summary>
        public async Task SyncAccountToGrpcCacheAsync(string acid)
        {
            // A null, empty or whitespace acid means there is no account to sync.
            if (string.IsNullOrWhiteSpace(acid))
            {
                return;
            }

            try
            {
                // The injected service is preferred. Otherwise the service is resolved from the
                // current HTTP request's services. If neither is available, the sync is silently
                // skipped.
                var grpcService = _grpcCacheWriteThroughService ?? _httpContextAccessor?.HttpContext?.RequestServices?.GetService<IGrpcCacheWriteThroughService>();
                if (grpcService == null)
                {
                    return;
                }

                var connectionString = GetConnectionString();
                // This uses a separate connection outside the save transaction, so it sees only
                // committed rows. Dapper opens the closed connection for the query.
                using var db = new SqlConnection(connectionString);
                var row = await db.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT TOP 1
                        SERIAL, ACID, ACCODE, ACNAME, PARENT, TYPE, OPBAL, MAPID, IsBasicAc, ADDRESS, PHONE,
                        FAX, EMAIL, VATNO, PType, CRLIMIT, CRPERIOD, SALEREF, LEVELS, FLGNEW,
                        COMMON, PATH, INITIAL, EDATE, DISMODE, MCAT, HASSUBLEDGER, COSTCENTERAPPLICABLE,
                        RATETYPE, INVCHECK, LEADTIME, isReverseChargeApplicable, isRCMApplicable, isTDSapplicable,
                        isAutoGSTApplicable, BANKNAME, BANKCODE, BANKACCOUNTNUMBER, BillTrack, MOBILE, ISACTIVE,
                        ACTIVATE, ACTYPE, HASTRANSACTION, GSTNO
                    FROM RMD_ACLIST WITH (NOLOCK)
                    WHERE ACID = @acid", new { acid });

                // If no row matches the acid, nothing is upserted.
                if (row != null)
                {
                    // A Dapper dynamic row can be read as a dictionary of column name to value.
                    // This lets the helper below look up columns by their selected names.
                    var dict = (IDictionary<string, object?>)row;

                    // Returns defaultValue when the column is absent, null or DBNull, and returns
                    // the value unchanged if it already has type T. Otherwise it converts with
                    // Convert.ChangeType to T, or to T's underlying type when T is nullable. For
                    // example, if OPBAL comes back as decimal 12.5, G<double> yields 12.5 as a
                    // double. A value that cannot be converted throws, and the catch below then
                    // skips the upsert.
                    T G<T>(string key, T defaultValue)
                    {
                        if (!dict.TryGetValue(key, out var value) || value == null || value is DBNull)
                        {
                            return defaultValue;
                        }
                        if (value is T typedValue)
                        {
                            return typedValue;
                        }
                        var targetType = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                        return (T)Convert.ChangeType(value, targetType);
                    }

                    // Missing or null columns get these defaults: Type becomes "A", Isactive and
                    // Activate become 1, other numbers become 0 and other strings become empty.
                    var accountDto = new AccountDto
                    {
                        Serial = G<int>("SERIAL", 0),
                        Acid = G<string?>("ACID", ""),
                        Accode = G<string?>("ACCODE", ""),
                        Acname = G<string?>("ACNAME", ""),
                        Address = G<string?>("ADDRESS", ""),
                        Parent = G<string?>("PARENT", ""),
                        Type = G<string?>("TYPE", "A"),
                        Opbal = G<double>("OPBAL", 0),
                        Mapid = G<string?>("MAPID", ""),
                        IsBasicAc = G<int>("IsBasicAc", 0),
                        Phone = G<string?>("PHONE", ""),
                        Fax = G<string?>("FAX", ""),
                        Email = G<string?>("EMAIL", ""),
                        Vatno = G<string?>("VATNO", ""),
                        Ptype = G<string?>("PType", ""),
                        Crlimit = G<double>("CRLIMIT", 0),
                        Crperiod = G<double>("CRPERIOD", 0),
                        Saleref = G<string?>("SALEREF", ""),
                        Levels = G<int>("LEVELS", 0),
                        Flgnew = G<int>("FLGNEW", 0),
                        Common = G<int>("COMMON", 0),
                        Path = G<string?>("PATH", ""),
                        Initial = G<string?>("INITIAL", ""),
                        Edate = G<string?>("EDATE", ""),
                        Dismode = G<string?>("DISMODE", ""),
                        Mcat = G<string?>("MCAT", ""),
                        Hassubledger = G<int>("HASSUBLEDGER", 0),
                        Costcenterapplicable = G<int>("COSTCENTERAPPLICABLE", 0),
                        Ratetype = G<string?>("RATETYPE", ""),
                        Invcheck = G<int>("INVCHECK", 0),
                        Leadtime = G<double>("LEADTIME", 0),
                        IsReverseChargeApplicable = G<int>("isReverseChargeApplicable", 0),
                        IsRcmApplicable = G<int>("isRCMApplicable", 0),
                        IsTdsApplicable = G<int>("isTDSapplicable", 0),
                        IsAutoGstApplicable = G<int>("isAutoGSTApplicable", 0),
                        Bankname = G<string?>("BANKNAME", ""),
                        Bankcode = G<string?>("BANKCODE", ""),
                        Bankaccountnumber = G<string?>("BANKACCOUNTNUMBER", ""),
                        BillTrack = G<string?>("BillTrack", ""),
                        Mobile = G<string?>("MOBILE", ""),
                        Isactive = G<int>("ISACTIVE", 1),
                        Activate = G<int>("ACTIVATE", 1),
                        Actype = G<string?>("ACTYPE", ""),
                        Hastransaction = G<int>("HASTRANSACTION", 0),
                        Gstno = G<string?>("GSTNO", "")
                    };

                    // Any exception from the query, a conversion or this upsert is swallowed by
                    // the catch below.
                    await grpcService.UpsertAccountAsync(accountDto);
                }
            }
            catch
            {
                // Non-blocking: cache sync failure shouldn't block main operation
            }
        }
    }
}
