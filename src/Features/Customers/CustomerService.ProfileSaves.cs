/*
 * Persists customer and party records through Dapper, mostly inside a transaction the caller
 * supplies. The account row, profile row, locations, vehicles, e-mails, contact persons, upload
 * file names and sales targets are written by separate methods, and many of them take a mode
 * string. In "edit" mode most of them delete the existing child rows for the account first and
 * then insert the new list, so the list passed in replaces what was stored. Nothing here commits
 * or rolls back a transaction, so the caller decides whether the combined writes are kept.
 * ToggleCustomerStatus is the exception: it opens its own connection and has no transaction.
 */
using System.Data;
using System.Data.SqlClient;
using ClosedXML.Excel;
using CustomerLibrary.Common.Models;
using CustomerLibrary.Domain.Entity;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.SqlServer.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// Inserts the account row and then bumps the 'Account' counter in RMD_SEQUENCES on the
        /// same transaction, so both changes are kept or dropped together. The values read from
        /// saveObj are resolved at runtime. Only ACID, ACNAME, ADDRESS, PHONE, EMAIL and VATNO come
        /// from it, and the other columns are fixed here.
        /// </summary>
        public void saveCustomerToAclist(SqlConnection con, SqlTransaction tran, dynamic saveObj, string div)
        {
            partyObj party = new()
            {
                ACID = saveObj.ACID,
                ACNAME = saveObj.ACNAME,
                ADDRESS = saveObj.ADDRESS,
                PHONE = saveObj.PHONE,
                EMAIL = saveObj.EMAIL,
                PTYPE = "C",
                PARENT = "PAG02",
                ISACTIVE = 1,
                DIV = div,
                VATNO = saveObj.VATNO,
                ACTYPE = "PA"
            };
            // STAMP is getdate() converted to float, which in SQL Server gives days since
            // 1900-01-01 with the time of day as the fraction.
            con.Execute("insert into RMD_ACLIST(ACID,ACNAME,ADDRESS,PHONE,EMAIL,PTYPE, PARENT, ISACTIVE,DIV, VATNO,STAMP, ACTYPE) VALUES (@ACID,@ACNAME,@ADDRESS,@PHONE,@EMAIL,@PTYPE, @PARENT, @ISACTIVE, @DIV,@VATNO,convert(float,getdate()),@ACTYPE)", party, tran);
            con.Execute("Update RMD_SEQUENCES  set Curno = Curno + 1  where VNAME='Account'", null, tran);
        }

        /// <summary>
        /// Returns false only when the insert reports zero affected rows. A database error is not
        /// caught here and reaches the caller.
        /// </summary>
        public bool saveToCustomerProfile(custProfile CP, FunctionResponse custID, IDbTransaction tran)
        {
            // The generated reference number is used for both CUSTID and MEMBERNO.
            var CUSTID = custID.RefNo;
            var CUSTNAME = CP.CUSTNAME;
            var ADDRESS = CP.ADDRESS;
            var PANNO = CP.PANNO;
            var PHONE = CP.PHONE;
            var MOBILENO = CP.MOBILENO;
            var MEMBERNO = custID.RefNo;
            var EMAIL = CP.EMAIL;
            var MOBILENO_REG_IN = CP.MOBILENO_REG_IN;
            var CUSTACCOUNT = CP.ACCOUNT;
            var query = @"INSERT INTO CUSTOMERPROFILE(CUSTID,CUSTNAME,ADDRESS,PANNO,PHONE,MOBILENO,MEMBERNO,EMAIL,CUSTACCOUNT,STAMP,MOBILENO_REG_IN)
                    VALUES(@CUSTID,@CUSTNAME,@ADDRESS,@PANNO,@PHONE,@MOBILENO,@MEMBERNO,@EMAIL,@CUSTACCOUNT,convert(float, getdate()),@MOBILENO_REG_IN)";

            int queryResponse = tran.Connection.Execute(
                query, new
                {
                    CUSTID,
                    CUSTNAME,
                    ADDRESS,
                    PANNO,
                    PHONE,
                    MOBILENO,
                    MEMBERNO,
                    EMAIL,
                    CUSTACCOUNT,
                    MOBILENO_REG_IN
                },
                tran
            );

            if (queryResponse == 0)
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// An empty or null list returns an error before anything runs, so in edit mode the stored
        /// file names are then left untouched.
        /// </summary>
        public FunctionResponse SaveFileNameForDocumentUpload(SqlTransaction tran, List<DocumentUpload> fileNames, string acid, string mode)
        {
            if(fileNames == null || fileNames.Count == 0)
            {
                return new FunctionResponse { status = "error", message = "File list is empty or null." };
            }
            try
            {
                // A null mode throws here, inside the try, and the caller gets the generic error
                // response.
                if(mode.ToLower() == "edit")
                {
                    // Edit mode clears every stored file name for the account, so the list passed
                    // in becomes the full set.
                    tran.Connection.Execute(@"DELETE FROM uploadfilenames where ACID = @ACID", new { ACID = acid }, tran);
                }
                foreach (var file in fileNames)
                {
                    var queryParams = new
                    {
                        Acid = acid,
                        FileName = file.documentFileName,
                        FileExtension = file.documentExtenstion,
                        Path = file.path,
                        DocumentHeading = file.documentHeading
                    };

                    tran.Connection.Execute(
                        @"
        INSERT INTO uploadfilenames (Acid, FileName, FileExtension, Path, DocumentHeading)
        VALUES (@Acid, @FileName, @FileExtension, @Path, @DocumentHeading);",
                        queryParams,
                        tran
                    );
                }
                // Each file is inserted with its own statement, in list order.
                return new FunctionResponse { status = "ok", message = "Files uploaded successfully." };
            }
            catch (Exception) 
            {
                // The exception is swallowed and the transaction is not rolled back here, so rows
                // already deleted or inserted stay pending until the caller acts on the error
                // status.
                return new FunctionResponse { status = "error", message = "An error occurred while uploading files." };
            }
        }

        /// <summary>
        /// Replaces or adds delivery locations for one account. Any failure, including an empty
        /// list (locationList[0] throws), is caught and returned as false with the exception
        /// message in errorMsg.
        /// </summary>
        public bool saveCustomerLocationFromCustomerProfile(SqlTransaction tran, string mode, List<ShippingAdress> locationList, out string errorMsg)
        {
            errorMsg = String.Empty;
            try
            {
                string query = string.Empty;
                if (mode.ToLower() == "edit")
                {
                    // The log is written before the delete so that it can still record the rows
                    // about to be removed.
                    SaveCustomerLocationLog(tran.Connection, tran, locationList[0].acid, "edit");
                    // The delete is keyed on the first location's acid. Each inserted row still
                    // uses its own ACID property.
                    tran.Connection.Execute(@"DELETE FROM LOCATION where ACID = @ACID", new { ACID = locationList[0].acid }, tran);
                }
                var acid = locationList[0].acid;
                // ExecuteScalar reads the first column of the first row, so with several COMPANY
                // rows only the first INITIAL is used.
                string initial = tran.Connection.ExecuteScalar<string>("SELECT INITIAL FROM COMPANY", null, tran);
                foreach (var location in locationList)
                {
                    // The caller's location objects are changed in place, and every one gets the
                    // company INITIAL as its division whatever it held before.
                    location.division = initial;
                    query = @"INSERT INTO LOCATION(NAME, ADDRESS, PHONE, REMARKS, DIVISION, TYPE, Warehouse, Description, PARENT, ACID, ISDEFAULT,LOCATIONMAP)
                    VALUES(@NAME, @ADDRESS, @PHONE, @REMARKS, @DIVISION, @TYPE, @Warehouse, @Description, @PARENT, @ACID, @ISDEFAULT,@LOCATIONMAP)";
                    tran.Connection.Execute(query, location, tran);
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Upserts one account's monthly sales targets for the current fiscal id. The MERGE matches
        /// on ACID plus PHISCALID, so a second save in the same fiscal year updates the existing
        /// row instead of adding one.
        /// </summary>
        public bool saveSalesTarget(SqlTransaction tran, SalesTarget salesTarget)
        {
            try
            {
                var query = @"SELECT PhiscalID FROM COMPANY";
                // The fiscal id is written into the caller's object so that Dapper can bind it as
                // @phiscalId in the MERGE below.
                salesTarget.phiscalId = tran.Connection.ExecuteScalar<string>(query, null, tran);
                query = @"
                MERGE PARTY_SALESTARGET AS target
                USING (VALUES (
                    @acid,
                    @phiscalId,
                    @yearlyTarget,
                    @shrawanTarget,
                    @bhadraTarget,
                    @ashwinTarget,
                    @kartikTarget,
                    @mangsirTarget,
                    @poushTarget,
                    @maghTarget,
                    @falgunTarget,
                    @chaitraTarget,
                    @baisakhTarget,
                    @jesthaTarget,
                    @asadhTarget,
                    CONVERT(FLOAT,GETDATE()),
                    ''
                )) AS source (
                    ACID,
                    PHISCALID,
                    TARGET_AMOUNT,
                    SHARWAN,
                    BHADRA,
                    ASHWIN,
                    KARTIK,
                    MANGSHIR, 
                    PAUSH,
                    MAGH,
                    FALGUN,
                    CHAITRA,
                    BAISHAKH,
                    JESTHA,
                    ASHAD,
                    STAMP,
                    TRNUSER
                )
                ON (target.ACID = source.ACID AND target.PHISCALID = source.PHISCALID)
                WHEN MATCHED THEN
                    UPDATE SET 
                        TARGET_AMOUNT = source.TARGET_AMOUNT,
                        SHARWAN = source.SHARWAN,
                        BHADRA = source.BHADRA,
                        ASHWIN = source.ASHWIN,
                        KARTIK = source.KARTIK,
                        MANGSHIR = source.MANGSHIR,
                        PAUSH = source.PAUSH,
                        MAGH = source.MAGH,
                        FALGUN = source.FALGUN,
                        CHAITRA = source.CHAITRA,
                        BAISHAKH = source.BAISHAKH,
                        JESTHA = source.JESTHA,
                        ASHAD = source.ASHAD,
                        STAMP = source.STAMP,
                        TRNUSER = source.TRNUSER
                WHEN NOT MATCHED THEN
                    INSERT (
                        ACID,
                        PHISCALID,
                        TARGET_AMOUNT,
                        SHARWAN,
                        BHADRA,
                        ASHWIN,
                        KARTIK,
                        MANGSHIR, 
                        PAUSH,
                        MAGH,
                        FALGUN,
                        CHAITRA,
                        BAISHAKH,
                        JESTHA,
                        ASHAD,
                        STAMP,
                        TRNUSER
                    ) VALUES (
                        source.ACID,
                        source.PHISCALID,
                        source.TARGET_AMOUNT,
                        source.SHARWAN,
                        source.BHADRA,
                        source.ASHWIN,
                        source.KARTIK,
                        source.MANGSHIR,
                        source.PAUSH,
                        source.MAGH,
                        source.FALGUN,
                        source.CHAITRA,
                        source.BAISHAKH,
                        source.JESTHA,
                        source.ASHAD,
                        source.STAMP,
                        source.TRNUSER
                    );";
                // The log runs with "edit" on every save, even when the MERGE will go on to insert
                // a new row.
                SavePartySalesTargetLog(tran.Connection, tran, salesTarget.acid, "edit");
                // TRNUSER is always stored as an empty string, and STAMP takes the same float date
                // form as the other inserts.
                tran.Connection.Execute(query, salesTarget, tran);
                return true;
            }
            catch (Exception ex)
            {
                // The exception is rethrown, so unlike the list savers this method never returns
                // false.
                throw ex;
            }
        }

        /// <summary>
        /// In edit mode the stored vehicles are deleted before blank entries are filtered out. A
        /// list holding only blank numbers therefore clears the account's vehicles. An empty list
        /// in edit mode throws on vehicleList[0] and is returned as false.
        /// </summary>
        public bool saveVehicleFromCustomerProfile(SqlTransaction tran, string mode, List<Vehicles> vehicleList, out string errorMsg)
        {
            errorMsg = String.Empty;
            try
            {
                string query = string.Empty;
                if (mode.ToLower() == "edit")
                {
                    tran.Connection.Execute(@"DELETE FROM VEHICLENO where ACID = @ACID", new { ACID = vehicleList[0].ACID }, tran);
                }
                // RemoveAll changes the caller's list. For example, three entries with one blank
                // VEHICLE_NO leave two entries to insert.
                vehicleList.RemoveAll(x => String.IsNullOrEmpty(x.VEHICLE_NO));
                if (vehicleList.Count() > 0)
                {
                    query = @"INSERT INTO VEHICLENO(VEHICLE_NO, ACID)
                    VALUES(@VEHICLE_NO, @ACID)";
                    // Passing the list makes Dapper run the insert once for each element.
                    tran.Connection.Execute(query, vehicleList, tran);
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Replaces the account's per-voucher-type e-mail addresses. A null or empty partyEmails
        /// list still lets the edit-mode delete run, so existing addresses are removed and none are
        /// added.
        /// </summary>
        public bool SavePartyEmails(SqlTransaction tran, string mode, Customer saveObj, out string errorMsg)
        {
            errorMsg = string.Empty;
            try
            {
                if (mode.ToLower() == "edit")
                {
                    tran.Connection.Execute(@"DELETE FROM PartyEmails WHERE ACID = @ACID",new { ACID = saveObj.acid }, tran);
                }
                if (saveObj?.partyEmails != null && saveObj.partyEmails.Count > 0)
                {
                    // Every e-mail row is stamped with the customer's acid, so ACID values already
                    // present on the items are ignored.
                    saveObj.partyEmails.ForEach(x => { x.ACID = saveObj.acid; });
                    var query = @"
                    INSERT INTO PartyEmails (ACID, VoucherTypeID, Email)
                    VALUES (@ACID, @VoucherTypeID, @Email)";
                    tran.Connection.Execute(query, saveObj.partyEmails, tran);
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return false;
            }
        }
        /// <summary>
        /// Copies the profile fields onto the linked account row. The account is found through
        /// membership.memid, and PANNO is written to VATNO and MOBILENO to MOBILE.
        /// </summary>
        public bool updateRmdAclist(custProfile CP, SqlTransaction tran)
        {
            var CUSTID = CP.CUSTID;
            var CUSTNAME = CP.CUSTNAME;
            var ADDRESS = CP.ADDRESS;
            var PANNO = CP.PANNO;
            var PHONE = CP.PHONE;
            var MOBILENO = CP.MOBILENO;
            var EMAIL = CP.EMAIL;

            // If no membership row matches, Acid is null, the update matches nothing and the
            // method returns false.
            var Acid = tran.Connection.ExecuteScalar<string>(@"select Account from membership where memid = @CUSTID", new { CUSTID }, tran);

            var query = @"Update Rmd_ACLIST set ACNAME = @ACNAME, ADDRESS = @ADDRESS, VATNO = @VATNO, PHONE = @PHONE, MOBILE = @MOBILE, EMAIL = @EMAIL where ACID = @ACID";
            if (tran.Connection.Execute(
                query, new
                {
                    ACNAME = CUSTNAME,
                    ADDRESS = ADDRESS,
                    VATNO = PANNO,
                    PHONE = PHONE,
                    MOBILE = MOBILENO,
                    EMAIL = EMAIL,
                    ACID = Acid
                },
                tran
            ) > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces all contact persons for acid. It logs the existing rows, deletes them and
        /// inserts each item. An empty list leaves the account with no contacts. The constr
        /// argument is not read.
        /// </summary>
        private bool SaveContactPerson(string constr, List<ContactPerson> saveObj, string acid, SqlTransaction tran)
        {
            try
            {
                SavePartyAdditionalInfoLog(tran.Connection, tran, acid, "edit");
                tran.Connection.Execute(@"delete from PARTY_ADDITIONALINFO where acid=@acid", new { acid = acid }, tran);
                foreach (var item in saveObj)
                {
                    var query = @"insert into PARTY_ADDITIONALINFO (ACID, CONTACTNAME, CCONTACT_A, CDESIGNATION, CCONTACT_B) 
                        values (@ACID, @CONTACTNAME, @CCONTACT_A, @CDESIGNATION, @EMAIL)";
                    tran.Connection.Execute(
                        query, new
                        {
                            ACID = acid,
                            CONTACTNAME = item.name.ToString(),
                            CCONTACT_A = item.contact.ToString(),
                            CDESIGNATION = item.designation.ToString(),
                            EMAIL = item.email.ToString()
                        },
                        tran
                    );
                }
                return true;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Flips the active flag of a member ('C') or another account type and then passes the
        /// resulting account id to the cache sync. The check is case-sensitive, so "c" is rejected
        /// as invalid.
        /// </summary>
        public async Task<FunctionResponse> ToggleCustomerStatus(string acid, string pType)
        {
            if (string.IsNullOrEmpty(acid) || string.IsNullOrEmpty(pType))
            {
                return new FunctionResponse
                {
                    status = "error",
                    result = "Customer ID and Customer Type are required"
                };
            }
            // Validate pType
            setCustomerMessage(pType, out string customerMessage, acid);
            // The label from setCustomerMessage is computed before this check so that even the
            // invalid-type message can name the kind of record.
            var validTypes = new[] { "C", "V", "A", "G" };
            if (!validTypes.Contains(pType))
            {
                return new FunctionResponse
                {
                    status = "error",
                    result = $"Invalid {customerMessage} Type"
                };
            }

            try
            {
                // The connection is never opened explicitly. Dapper opens a closed connection for
                // each call and closes it again afterwards.
                using (var connection = new SqlConnection(GetConnectionString()))
                {
                    try
                    {
                        int newStatus;
                        int updated;
                        if (pType == "C")
                        {
                            // For customers, toggle the Activate status in Membership table
                            var currentStatus = await connection.ExecuteScalarAsync<int>(@"
                            SELECT TOP 1 Activate 
                            FROM Membership
                            WHERE memid = @acid",
                                new { acid });

                            // Any stored value other than 0 counts as active and becomes 0; only 0
                            // becomes 1. A missing row reads as 0 through ExecuteScalarAsync<int>,
                            // so it turns into 1, and the update then touches no rows, which is
                            // reported as not found.
                            newStatus = currentStatus == 0 ? 1 : 0;

                            updated = await connection.ExecuteAsync(@"
                            UPDATE Membership 
                            SET Activate = @NewStatus 
                            WHERE memid = @acid",
                                new { NewStatus = newStatus, acid });
                            // The cache holds the member's account, not the member.
                            acid = await connection.ExecuteScalarAsync<string>("SELECT ACCOUNT FROM Membership WHERE memid = @acid", new { acid });
                        }
                        else
                        {
                            // For other account types, toggle the ACTIVATE status in RMD_ACLIST table
                            var currentStatus = await connection.ExecuteScalarAsync<int>(@"
                            SELECT TOP 1 ACTIVATE 
                            FROM RMD_ACLIST 
                            WHERE ACID = @acid",
                                new { acid });

                            // Same rule as the member branch. For example, a stored ACTIVATE of 1
                            // or 2 becomes 0, and 0 becomes 1.
                            newStatus = currentStatus == 0 ? 1 : 0;

                            updated = await connection.ExecuteAsync(@"
                            UPDATE RMD_ACLIST 
                            SET ACTIVATE = @NewStatus 
                            WHERE ACID = @acid",
                                new { NewStatus = newStatus, acid });
                        }
                        // Zero updated rows means no row had that id. In the member branch acid
                        // has already been replaced by the account lookup, which returns null when
                        // there is no member.
                        if (updated == 0)
                        {
                            return new FunctionResponse { status = "error", result = $"{customerMessage} not found." };
                        }
                        // For other types acid is still the id that was passed in. For members it
                        // is the account read from Membership.
                        SyncAccountToGrpcCacheAsync(acid);



                        return new FunctionResponse
                        {
                            status = "ok",
                            result = $"{customerMessage} status updated successfully."
                        };
                    }
                    catch (Exception ex)
                    {
                        return new FunctionResponse
                        {
                            status = "error",
                            result = ex.Message
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer handler covers failures before the inner try, such as the connection
                // constructor rejecting the connection string.
                return new FunctionResponse
                {
                    status = "error",
                    result = ex.Message
                };
            }
        }

    }
}
