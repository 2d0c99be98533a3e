/*
 * Creates or updates one ledger account row in RMD_ACLIST from a Customer object inside the
 * caller's transaction, and provides helpers for audit logging, division rows and the account
 * path. SaveAccount checks the input and reads the company initial and fiscal id. When no acid is
 * supplied it takes the next number from the 'Account' sequence to build one. It then fills
 * derived fields and writes everything with a single MERGE keyed on ACID, advancing the sequence
 * only after that write. GetAcidPath builds the stored path from the parent's path, and every
 * statement runs on tran's connection, so the caller owns commit or rollback.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Domain.Entity;
using Dapper;
using ImsPosLibraryCore.BusinessModels;
using System;
using Newtonsoft.Json;
using System.Linq;
using ImsPosLibraryCore.Models;


namespace CustomerLibrary.Services
{
    /// <summary>
    /// Holds no state; each method works on the connection or transaction passed in, and
    /// SaveAccount also reads the shared DbHelper.settings.
    /// </summary>
    public static class CustomerAccount
    {
        //Account Section

        public static int SaveAccount(SqlTransaction tran, Customer saveObject, int isCommon, string mode = "add", string terminal = null)
        {
            // Returns the rows affected by the MERGE, or 0 when mode "add" finds an existing
            // account of PTYPE 'A' with customerPartyAccount.acid. The mode is compared
            // case-insensitively. saveObject is changed in place: customerPartyAccount gets acid,
            // accode, companyId, acidPath and more, and for a generated id saveObject.acid is
            // filled in too.
            var settings = DbHelper.settings;
            var saveObj = saveObject.customerPartyAccount;
            var adObj = saveObject.AdditionalInfo;
            try
            {
                // Both checks run before any SQL, so rejected input leaves the transaction
                // untouched.
                if (saveObj == null)
                {
                    throw new Exception("Some Account Details (customerPartyAccount) are missing.");
                }

                if (string.IsNullOrEmpty(saveObj.parent))
                {
                    throw new Exception("Parent group is mandatory.");
                }

                // All later statements in this method run against the central database, and the
                // method does not switch the connection back before returning.
                if (settings.EnableCentralMasterCreation == 1)
                {
                    tran.Connection.ChangeDatabase(settings.CentralDb);
                }


                string branchId = BranchHelpers.GetUserBranchId(tran);



                // INITIAL is the default division part of a generated acid; together with
                // PHISCALID it seeds a missing sequence row.
                string prefix = tran.Connection.ExecuteScalar<string>("SELECT INITIAL FROM COMPANY", null, tran);
                string phScalId = tran.Connection.ExecuteScalar<string>("SELECT PHISCALID FROM COMPANY", null, tran);

                //return if details alrady exist

                if (mode.ToLower() == "add" && !string.IsNullOrEmpty(tran.Connection.ExecuteScalar<string>("SELECT TOP 1 ACID FROM RMD_ACLIST WHERE ACID = @acid AND PTYPE = 'A'", new { acid = saveObj.acid }, tran)))
                    return 0;



                // Dapper turns a missing 'Account' row into 0, which is then seeded as 1. The
                // value read is the number used for this acid, and the counter is only bumped
                // after the MERGE and only for generated ids, so saving with a given acid uses no
                // number.
                int curNo = tran.Connection.ExecuteScalar<int>("select Curno from RMD_SEQUENCES where vname='Account'", null, tran);
                if (curNo == 0)
                {
                    tran.Connection.Execute("INSERT INTO RMD_SEQUENCES (VNAME,[AUTO],[Start],CurNo,DIVISION,PhiscalID,DIV) VALUES('Account', 1, 1, 1,@userDivision,@phiscalID,@userDivision)", new
                    {
                        userDivision = prefix.ToString(),
                        phiscalID = phScalId.ToString()
                    }, tran);
                    curNo = 1;
                }


                string sundrydebtors = settings.SundryDebtors;
                string sundryCreditors = settings.SundryCreditors;

                // A non-empty terminal replaces the company initial in generated ids only when web
                // terminals are enabled. For example, terminal "T2" with curNo 15 and a sundry
                // parent gives "PAT215".
                var div = prefix;
                if (DbHelper.settings.enableWebTerminal && !String.IsNullOrEmpty(terminal))
                {
                    div = terminal;
                }

                // An acid supplied on saveObject takes precedence over the one on
                // customerPartyAccount and skips numbering.
                if (string.IsNullOrEmpty(saveObject.acid))
                {


                    // parent needs at least two characters or Substring throws. Parents starting
                    // with "PA", or equal to the sundry debtor or creditor group, give "PA" ids
                    // ("PAG" when type is "G"); any other parent lends its own first two
                    // characters. For example, with div "KT" and curNo 42, parent "DI01" gives
                    // "DIKT42", while a sundry parent with type "G" gives "PAGKT42".
                    if (saveObj.parent.ToString().Substring(0, 2) == "PA" || saveObj.parent == sundryCreditors || saveObj.parent == sundrydebtors)
                    {
                        saveObj.acid = saveObj.type == "G" ? "PAG" + div + curNo.ToString() : "PA" + div + curNo.ToString();

                    }
                    else
                    {
                        saveObj.acid = saveObj.parent.ToString().Substring(0, 2) + div + curNo.ToString();
                    }
                }
                else
                {
                    saveObj.acid = saveObject.acid;
                }

                // The branch id from the helper overwrites any companyId the caller set.
                saveObj.companyId = branchId;

                // For a city not yet in tblArea, areaId becomes one above the highest AREA_ID;
                // this value later takes precedence over adObj.area. An empty tblArea makes MAX
                // return NULL, so areaId becomes null. A known city leaves areaId as the caller
                // sent it.
                if (!string.IsNullOrEmpty(saveObj.city))
                {
                    if (string.IsNullOrEmpty(tran.Connection.ExecuteScalar<string>(@" select AREA_NAME from tblArea where AREA_NAME = @city ", new { city = saveObj.city.ToString() }, tran)))
                    {
                        var areaid = tran.Connection.ExecuteScalar<string>("select max (ISNULL(AREA_ID,0))+1 as AREAID from TBLAREA", null, tran);
                        saveObj.areaId = areaid;
                    }

                }

                // accode becomes the acid only when none was given and the auto-code setting
                // matching the pType is on: AUTOCUSCODE for "C", AUTOSUPCODE for "V" and
                // AUTOACCODE for "A". Otherwise accode is replaced by customerCode, even when the
                // caller supplied an accode.
                if (string.IsNullOrEmpty(saveObj.accode) && ((settings.AUTOCUSCODE == 1 && saveObj.pType == "C") || (settings.AUTOSUPCODE == 1 && saveObj.pType == "V") || (settings.AUTOACCODE == 1 && saveObj.pType == "A")))
                {
                    saveObj.accode = saveObj.acid;
                }
                else
                {
                    saveObj.accode = saveObject.customerCode;
                }

                // With division-wise listing, div becomes a comma-joined list of the chosen
                // divisions, e.g. "D1" and "D2" give "D1,D2". Without divList, div keeps its
                // incoming value.
                if (settings.DIVISIONWISEACLISTING == 1) //case Division wise Aclisting Restriction
                {
                    if (saveObj?.divList != null)
                    {
                        saveObj.div = (string.Join(",", saveObj.divList.Select(x => x.div)));

                    }
                }
                // This runs after the division list, so for "C" accounts with customerInfo the
                // branch overrides whatever the list produced.
                if (settings.EnableWasteMgtFeatures == 1 && saveObj.pType == "C" && saveObject.customerInfo != null)
                {
                    saveObj.div = saveObject.customerInfo.Branch;
                }
                // PType is written on update only when editing accounts that are neither "V" nor
                // "C", so in every other case a matched row keeps its stored PType. The fragment
                // ends in a comma because it is spliced between SALESMANID and ISACTIVE.
                string condition = "";
                if (mode.ToLower() == "edit" && saveObject.customerPartyAccount.pType != "V" && saveObject.customerPartyAccount.pType != "C")
                {
                    condition = "PType = source.PType,";
                }

                // This needs the final acid, so it must come after the numbering above.
                saveObj.acidPath = GetAcidPath(saveObj.parent, saveObj.acid, tran.Connection, tran);


                #region InsertQuery

                // On a match by ACID the row is updated and its STAMP refreshed; otherwise a new
                // row is inserted. The source column list, the UPDATE list and the INSERT list
                // must stay in step with each other and with the parameter object passed below.
                string query = @"
                MERGE RMD_ACLIST AS target
                USING (VALUES (
                    @TYPE, @CRLIMIT, @PARENT, @ACNAME, @MAPID, @ADDRESS, @PHONE, @FAX, @EMAIL, 
                    @VATNO, @SALESMANID, @PType, @ISACTIVE, @ACID, @BANKACCOUNTnumber, 
                    @BANKNAME, @BANKCODE, @DIV, @TERMSANDCONDITIONS, @ISCOMMONAC, @CITY, 
                    @STATE, @COMMON, @GEO, @CRPERIOD, @MOBILE, @CATEGORY, @ISBRANCH, 
                    @DISTRICT, @IS_OVERSEAS_PARTY, @CTYPE, @AREA_ID, @INITIAL, @PCL, 
                    @EDATE, @ACTYPE, @COMPANYID, @ACCODE, @SUPTYPE, 
                    @CONTRACTPRICEID, @ACTIVATE, @HASSUBLEDGER, @COSTCENTERAPPLICABLE, @ACIDPATH,@CustomerType,@isVendorWOReg,
                    @billTrack,@IsPrimaryVendor,@PrimaryVendor,
                    @allowTaxOverride, @taxOverrideMode
                )) AS source (
                    TYPE, CRLIMIT, PARENT, ACNAME, MAPID, ADDRESS, PHONE, FAX, EMAIL, 
                    VATNO, SALESMANID, PType, ISACTIVE, ACID, BANKACCOUNTnumber, 
                    BANKNAME, BANKCODE, DIV, TERMSANDCONDITIONS, ISCOMMONAC, CITY, 
                    STATE, COMMON, GEO, CRPERIOD, MOBILE, CATEGORY, ISBRANCH, 
                    DISTRICT, IS_OVERSEAS_PARTY, CTYPE, AREA_ID, INITIAL, PCL, 
                    EDATE, ACTYPE, COMPANYID, ACCODE, SUPTYPE, 
                    CONTRACTPRICEID, ACTIVATE, HASSUBLEDGER, COSTCENTERAPPLICABLE, ACIDPATH,CustomerType,isVendorWOReg,
                    billTrack,IsPrimaryVendor,PrimaryVendor,
                    allowTaxOverride, taxOverrideMode
                )
                ON (target.ACID = source.ACID)
                WHEN MATCHED THEN
                    UPDATE SET 
                        TYPE = source.TYPE,
                        CRLIMIT = source.CRLIMIT,
                        PARENT = source.PARENT,
                        ACNAME = source.ACNAME,
                        MAPID = source.MAPID,
                        ADDRESS = source.ADDRESS,
                        PHONE = source.PHONE,
                        FAX = source.FAX,
                        EMAIL = source.EMAIL,
                        VATNO = source.VATNO,
                        SALESMANID = source.SALESMANID,
                        " + condition + @"
                        ISACTIVE = source.ISACTIVE,
                        BANKACCOUNTnumber = source.BANKACCOUNTnumber,
                        BANKNAME = source.BANKNAME,
                        BANKCODE = source.BANKCODE,
                        DIV = source.DIV,
                        TERMSANDCONDITIONS = source.TERMSANDCONDITIONS,
                        ISCOMMONAC = source.ISCOMMONAC,
                        CITY = source.CITY,
                        STATE = source.STATE,
                        COMMON = source.COMMON,
                        GEO = source.GEO,
                        CRPERIOD = source.CRPERIOD,
                        MOBILE = source.MOBILE,
                        CATEGORY = source.CATEGORY,
                        ISBRANCH = source.ISBRANCH,
                        DISTRICT = source.DISTRICT,
                        IS_OVERSEAS_PARTY = source.IS_OVERSEAS_PARTY,
                        CTYPE = source.CTYPE,
                        AREA_ID = source.AREA_ID,
                        INITIAL = source.INITIAL,
                        PCL = source.PCL,
                        EDATE = source.EDATE,
                        ACTYPE = source.ACTYPE,
                        COMPANYID = source.COMPANYID,
                        STAMP = convert(float, getDate()),
                        ACCODE = source.ACCODE,
                        SUPTYPE = source.SUPTYPE,
                        CONTRACTPRICEID = source.CONTRACTPRICEID,
                        ACTIVATE = source.ACTIVATE,
                        HASSUBLEDGER = source.HASSUBLEDGER,
                        COSTCENTERAPPLICABLE = source.COSTCENTERAPPLICABLE,
                        ACIDPATH = source.ACIDPATH,
                        CustomerType = source.CustomerType,
                        isVendorWOReg= source.isVendorWOReg,
                        billTrack = source.billTrack,
                        IsPrimaryVendor = source.IsPrimaryVendor,
                        PrimaryVendor = source.PrimaryVendor,
                        allowTaxOverride = source.allowTaxOverride,
                        taxOverrideMode = source.taxOverrideMode
                WHEN NOT MATCHED THEN
                    INSERT (
                        TYPE, CRLIMIT, PARENT, ACNAME, MAPID, ADDRESS, PHONE, FAX, EMAIL, 
                        VATNO, SALESMANID, PType, ISACTIVE, ACID, BANKACCOUNTnumber, 
                        BANKNAME, BANKCODE, DIV, TERMSANDCONDITIONS, ISCOMMONAC, CITY, 
                        STATE, COMMON, GEO, CRPERIOD, MOBILE, CATEGORY, ISBRANCH, 
                        DISTRICT, IS_OVERSEAS_PARTY, CTYPE, AREA_ID, INITIAL, PCL, 
                        EDATE, ACTYPE, COMPANYID, STAMP, ACCODE, SUPTYPE, 
                        CONTRACTPRICEID, ACTIVATE, HASSUBLEDGER, COSTCENTERAPPLICABLE,
                        ACIDPATH,CustomerType,isVendorWOReg,billTrack,IsPrimaryVendor,PrimaryVendor,
                        allowTaxOverride, taxOverrideMode
                    ) VALUES (
                        source.TYPE, source.CRLIMIT, source.PARENT, source.ACNAME, source.MAPID, 
                        source.ADDRESS, source.PHONE, source.FAX, source.EMAIL, source.VATNO, 
                        source.SALESMANID, source.PType, source.ISACTIVE, source.ACID, 
                        source.BANKACCOUNTnumber, source.BANKNAME, source.BANKCODE, source.DIV, 
                        source.TERMSANDCONDITIONS, source.ISCOMMONAC, source.CITY, source.STATE, 
                        source.COMMON, source.GEO, source.CRPERIOD, source.MOBILE, source.CATEGORY, 
                        source.ISBRANCH, source.DISTRICT, source.IS_OVERSEAS_PARTY, source.CTYPE, 
                        source.AREA_ID, source.INITIAL, source.PCL, source.EDATE, source.ACTYPE, 
                        source.COMPANYID, convert(float, getDate()), source.ACCODE, source.SUPTYPE, 
                        source.CONTRACTPRICEID, source.ACTIVATE, source.HASSUBLEDGER, source.COSTCENTERAPPLICABLE,
                        source.ACIDPATH, source.CustomerType ,source.isVendorWOReg,source.billTrack,source.IsPrimaryVendor,source.PrimaryVendor,
                        source.allowTaxOverride, source.taxOverrideMode
                    );";
                #endregion

                // An empty pType takes the category from customerPartyAccount; any other value,
                // null included, takes it from AdditionalInfo.
                string category = "";

                if (saveObject.customerPartyAccount.pType == "")
                {
                    category = saveObj.category;
                }
                else
                {
                    category = adObj.category;
                }

                // Waste-management customers fall back to the customerInfo category only when the
                // chosen category is empty.
                if (settings.EnableWasteMgtFeatures == 1 && saveObj.pType == "C" && saveObject.customerInfo != null && string.IsNullOrEmpty(category))
                {
                    category = saveObject.customerInfo.CustomerCategory;
                }
                // IsActive is always 1. Activate comes from customerInfo status when
                // waste-management features are on and customerInfo exists, and from ledgerStatus
                // otherwise. edate uses the application's clock, while STAMP is set from the
                // server's getDate inside the SQL.
                var result = tran.Connection.Execute(query,
                    new
                    {
                        type = saveObj.type,
                        crLimit = adObj.crLimit,
                        parent = saveObj.parent,
                        acName = saveObject.customerName,
                        mapId = saveObj.mapId,
                        address = saveObject.address,
                        phone = saveObject.phone,
                        fax = saveObj.fax,
                        email = saveObject.email,
                        vatNo = saveObject.vatNo,
                        salesmanId = settings.EnableWasteMgtFeatures == 1 && saveObj.pType == "C" && saveObject.customerInfo != null ? saveObject.customerInfo.SalesManId : adObj.dealingSalesman,
                        pType = saveObject.customerPartyAccount.pType,
                        IsActive = 1,
                        Activate = settings.EnableWasteMgtFeatures == 1 && saveObject.customerInfo != null ? saveObject.customerInfo.CustomerStatus : saveObject.AdditionalInfo.ledgerStatus,
                        acid = saveObj.acid,
                        bankAccountNumber = saveObj.bankAccountNumber,
                        bankName = saveObj.bankName,
                        bankCode = saveObj.bankCode,
                        div = saveObj.div,
                        termsAndConditions = saveObj.termsAndConditions,
                        isCommonAc = saveObj.isCommonAc,
                        city = saveObj.city,
                        state = adObj.province,
                        common = isCommon,
                        geo = saveObj.geo,
                        CRPeriod = adObj.creditDays,
                        mobile = saveObject.mobile,
                        category,


                        IsBranch = saveObj.isBranch,
                        district = adObj.district,
                        is_overseas_party = adObj.isOverSeasCustomer,
                        cType = saveObj.cType,
                        area_id = saveObj.areaId ?? adObj.area,
                        initial = saveObj.initial,
                        pcl = saveObj.pcl,
                        edate = DateTime.Now,
                        acType = saveObj.acType,
                        companyId = saveObj.companyId,
                        accode = saveObj.accode,
                        supType = adObj.supType,
                        contractPriceId = adObj.contractPrice,
                        hasSubLedger = saveObject.hasSubLedger,
                        costCenterApplicable = saveObject.costCenterApplicable,
                        acidPath = saveObj.acidPath,
                        customerType = saveObject?.customerInfo?.CustomerType,
                        isVendorWOReg = adObj?.isVendorWOReg ?? 0,
                        billTrack = adObj?.billTrack ?? 0,
                        IsPrimaryVendor = adObj?.IsPrimaryVendor,
                        PrimaryVendor = adObj?.PrimaryVendor,
                        allowTaxOverride = adObj?.allowTaxOverride ?? false,
                        taxOverrideMode = (adObj != null ? (int)adObj.overrideMode : 0)
                    }, tran);

                //update sequence
                if (string.IsNullOrEmpty(saveObject.acid))
                {
                    // Only generated ids advance the counter. The new acid is copied back so the
                    // caller can read it from saveObject.acid.
                    tran.Connection.Execute("Update RMD_SEQUENCES  set Curno = Curno + 1  where VNAME='Account'", null, tran);
                    saveObject.acid = saveObj.acid;
                }


                // For edited "C" or "V" accounts marked common, custId and acid must both be set.
                // This check runs after the MERGE, so the write is already in tran and undoing it
                // falls to the transaction's owner.
                if (mode.ToLower() == "edit")
                {
                    //update common ac
                    if (saveObject.customerPartyAccount.pType == "C" || saveObject.customerPartyAccount.pType == "V")
                    {
                        if (saveObject.AdditionalInfo.isCommon == 1)
                        {


                            if (saveObject.custId == null || saveObject.acid == null)
                            {
                                throw new Exception("Both CustId and Acid are required when isCommon is 1.");
                            }

                        }

                    }
                }

                return result;
            }
            catch (Exception)
            {
                throw; // Preserves the original stack trace
            }
        }

        /// <summary>
        /// Copies the current RMD_ACLIST row for acid into LOG_RMD_ACLIST, adding the time, the
        /// action text and DbHelper.ConUser.user. The snapshot reflects the row as it stands within
        /// tran at call time, so calling this after SaveAccount logs the saved values. If acid has
        /// no row, nothing is inserted. conn must be the connection tran runs on.
        /// </summary>
        public static void SaveAccountLog(SqlConnection conn, SqlTransaction tran, string acid, string action)
        {
            var query = @"insert into LOG_RMD_ACLIST (
                        ACCODE, ACID, acidPath, ACNAME, ACTIVATE, 
                        ACTYPE, ADDRESS, AREA_ID, BANKACCOUNTNUMBER, BANKCODE,
                        BANKNAME, BillTrack, CATEGORY, CITY, COMMON, 
                        COMPANYID, CONTRACTPRICEID, COSTCENTERAPPLICABLE, CRLIMIT, CRPERIOD,
                        CTYPE, CustomerType, DISTRICT, DIV, EDATE,
                        EMAIL, FAX, GEO, HASSUBLEDGER, INITIAL,
                        IS_OVERSEAS_PARTY, ISACTIVE, ISBRANCH, ISCOMMONAC, IsPrimaryVendor,
                        isVendorWOReg, MAPID, MOBILE, PARENT, PCL,
                        PHONE, PrimaryVendor, PType, SALESMANID, STAMP,
                        STATE, SUPTYPE, TERMSANDCONDITIONS, TYPE, VATNO, 
                        HASTRANSACTION,
                        allowTaxOverride, taxOverrideMode,
                        -- Log Specific Columns
                        updatedDate, action, actionUser
                        
                    ) SELECT
                        ACCODE, ACID, acidPath, ACNAME, ACTIVATE,
                        ACTYPE, ADDRESS, AREA_ID, BANKACCOUNTNUMBER, BANKCODE,
                        BANKNAME, BillTrack, CATEGORY, CITY, COMMON,
                        COMPANYID, CONTRACTPRICEID, COSTCENTERAPPLICABLE, CRLIMIT, CRPERIOD,
                        CTYPE, CustomerType, DISTRICT, DIV, EDATE,
                        EMAIL, FAX, GEO, HASSUBLEDGER, INITIAL,
                        IS_OVERSEAS_PARTY, ISACTIVE, ISBRANCH, ISCOMMONAC, IsPrimaryVendor,
                        isVendorWOReg, MAPID, MOBILE, PARENT, PCL,
                        PHONE, PrimaryVendor, PType, SALESMANID, STAMP,
                        STATE, SUPTYPE, TERMSANDCONDITIONS, TYPE, VATNO, 
                        HASTRANSACTION,
                        allowTaxOverride, taxOverrideMode,
                        -- Log Specific Columns
                        getDate(), @action, @actionUser
                    FROM rmd_aclist where acid = @acid";

            // DbString with IsAnsi sends these values as varchar of the given lengths rather than
            // nvarchar.
            conn.Execute(query,
                      new
                      {
                          action = new DbString { Value = action, IsAnsi = true, Length = 250 },
                          actionUser = new DbString { Value = DbHelper.ConUser.user, IsAnsi = true, Length = 250 },
                          acid = new DbString { Value = acid, IsAnsi = true, Length = 25 },
                      }, tran);
        }

        /// <summary>
        /// Stamps every entry with the first entry's ACID, or with acid when that is null. It then
        /// inserts one active RMD_ACLIST_DIVISION row per entry, since Dapper runs the insert once
        /// for each element. A null or empty list writes nothing.
        /// </summary>
        private static void RMD_ACLIST_DIVISION(SqlTransaction tran, List<DivList> saveObj, string acid)
        {
            if (saveObj != null)
            {
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                };
                if (saveObj != null)
                {
                    foreach (DivList data in saveObj)
                    {
                        data.ACID = saveObj.First().ACID ?? acid;
                    }
                    if (saveObj.Count >= 1)
                    {
                        string query = @"insert into RMD_ACLIST_DIVISION(ACID,DIV,STAMP,ISACTIVE) values (@ACID,@DIV,convert(float,Getdate()),1)";
                        tran.Connection.Execute(query, saveObj, tran);
                    }
                }
            }
        }

        /// <summary>
        /// Appends acid and a backslash to the parent's stored acidPath. For example, parent path
        /// "ROOT\GRP\" and acid "PAKT42" give "ROOT\GRP\PAKT42\". A parent with no row yields null
        /// from the query, which concatenates as empty, so the result is just "PAKT42\".
        /// </summary>
        public static string GetAcidPath(string parent, string acid, IDbConnection conn, IDbTransaction tran)
        {
            if (string.IsNullOrEmpty(parent))
            {
                throw new Exception("'PARENT' is compulsary.");
            }
            if (string.IsNullOrEmpty(acid))
            {
                throw new Exception("'ACID' is compulsory.");
            }
            var query = @"select acidPath from rmd_aclist where acid = @parent";
            var parentAcidPath = conn.QueryFirstOrDefault<string>(query, new { parent = parent }, tran);
            return parentAcidPath + acid + "\\";
        }
    }
}
