/*
 * Looks up one customer, vendor or ledger account by id and builds a single composite response
 * from it. `ptype` selects the base query. "V" reads the account list joined to membership, "C"
 * reads membership joined to the account list, and any other value reads a ledger account row. A
 * division filter narrows each base query unless the user is a main user or division-wise listing
 * is off. Once a base row is found, its ACID, and in some places its CUSTID or the raw `acid`,
 * keys a series of follow-up queries on the same `SqlConnection` that fill additional info,
 * membership, contacts, locations, bank details, targets, documents and party emails. The result
 * is a `FunctionResponse` whose status is "ok" with an anonymous object, or "error" with a
 * message.
 */
using System;
using Asp.Versioning;
using ClosedXML.Excel;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;
using Dapper;
using ERPServer.DataAccess;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;
using System.Data.SqlClient;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CustomerLibrary.Domain.Entity;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        /// <summary>
        /// The meaning of `acid` depends on `ptype`: for "C" it is matched against `M.MEMID`, and
        /// for other values against the account's ACID. Reads the static `DbHelper.settings` and
        /// `DbHelper.ConUser` profile, so both must be populated before the call.
        /// </summary>
        public async Task<FunctionResponse> GetCustomerData(string acid, string ptype)
        {
            string searchActiveQry = "";
            var settings = DbHelper.settings;
            var connectionString = GetConnectionString();
            using (var dbConnection = new SqlConnection(connectionString))
            {
                // Text spliced into whichever base query is chosen below. It is empty when no
                // division restriction applies.
                string filterByBranch = "";
                var isMain = DbHelper.ConUser.userProfile.ISMAIN;
                if(isMain == 1 || settings.DIVISIONWISEACLISTING == 0)
                {
                    filterByBranch = "";
                }
                else 
                {
                    // Substring match of the user's division against the row's `div` column;
                    // `isNull` makes rows with no division pass, because a null becomes `@div`,
                    // which matches itself. Example: with `@div` "D1", a row with `div` null
                    // passes, while a row whose `div` lacks "D1" is excluded.
                    filterByBranch = " and isNull(A.div, @div) like '%'+@div+'%' ";
                }
                // Any exception from the queries or helpers below is turned into an "error"
                // response carrying only the exception message.
                try
                {
                    // Vendor-style lookup: the account row must be active, and CUSTID falls back
                    // to the ACID when no membership is linked to the account.
                    if (ptype == "V")
                    {
                        searchActiveQry = $@"select a.ACID, ISNULL(M.MEMID, a.ACID) as CUSTID,a.ACCODE as CUSTOMERCODE, a.acname as CUSTNAME, 
                            a.ADDRESS as ADDRESS, a.VATNO as PANNO, A.PHONE, A.MOBILE as MOBILENO, 
                            A.EMAIL, M.ISACTIVE as status, a.DIV,M.HasLedger, PRNT.ACNAME PARENTGROUP from RMD_ACLIST a 
                            left join MEMBERSHIP M ON A.ACID = M.ACCOUNT 
                            LEFT JOIN (SELECT PARENT.ACID,PARENT.ACNAME FROM RMD_ACLIST PARENT )PRNT ON a.PARENT = PRNT.ACID                            
                            where A.ISACTIVE = 1 and a.ACID=@Acid {filterByBranch}";
                    }
                    else if (ptype == "C")
                    {
                        // Member lookup: the name is built from first and last name, the address
                        // prefers the P_ street over the T_ street, and the account join is a left
                        // join, so ACID can be null when the member has no linked account.
                        searchActiveQry = $@"select A.ACID,M.MEMID as CUSTID,ISNULL(M.CNO, A.ACCODE) as CUSTOMERCODE, CONCAT(M.FNAME, IIF(M.LNAME IS NULL,'',' '+ M.LNAME)) as CUSTNAME, ISNULL(M.P_STREET, M.T_STREET) as ADDRESS, M.PANNO, M.PHONE, M.MOBILE as MOBILENO, M.EMAIL, M.ISACTIVE as status, isnull(A.DIV,M.DIV) DIV,M.HasLedger, PRNT.ACNAME PARENTGROUP 
                        from Membership M 
                        LEFT JOIN RMD_ACLIST A ON A.ACID = M.ACCOUNT 
                        LEFT JOIN (SELECT PARENT.ACID,PARENT.ACNAME FROM RMD_ACLIST PARENT )PRNT ON A.PARENT = PRNT.ACID
                        where M.MEMID=@Acid {filterByBranch}";
                    }
                    else
                    {
                        // Default lookup: restricted to TYPE 'A' accounts whose ACID does not
                        // start with "PA", and CUSTID is simply the ACID.
                        searchActiveQry = $@"select A.ACID, A.ACID AS CUSTID , A.ACNAME CUSTNAME , ACCODE as CUSTOMERCODE , ACTYPE ,PRNT.ACNAME PARENTGROUP, ACTIVATE as status,
                        [A/C MAIN GROUP] MAINGROUP , MAPID CATEGORY	, termsandconditions,A.HASSUBLEDGER as hasSubLedger, A.COSTCENTERAPPLICABLE as costCenterApplicable, A.DIV FROM   RMD_ACLIST  A LEFT JOIN vwAccountHierarchy VW ON A.ACID =VW.ACID
                        LEFT JOIN (SELECT PARENT.ACID,PARENT.ACNAME FROM RMD_ACLIST PARENT )PRNT ON A.PARENT = PRNT.ACID 
                        WHERE TYPE ='A' AND LEFT(A.ACID,2)!='PA' AND A.ACID = @Acid {filterByBranch} ";
                    }
                    // Untyped Dapper query, so `customerInfo` is dynamic and null when no row
                    // matches. Strings are sent as `varchar` (IsAnsi) with fixed parameter
                    // lengths.
                    var customerInfo = await dbConnection.QueryFirstOrDefaultAsync(searchActiveQry, new
                    {
                        ptype = new DbString { Value = ptype, Length = 5, IsAnsi = true },
                        Acid = new DbString { Value = acid, Length = 200, IsAnsi = true },
                        div = new DbString { Value = DbHelper.ConUser.userProfile.userDivision, Length = 5, IsAnsi = true }
                    });
                    // No base row means every later step is skipped.
                    if (customerInfo == null)
                    {
                        // The extra wording is added only when the division filter was actually in
                        // force.
                        var divMsg = isMain == 1 || settings.DIVISIONWISEACLISTING == 0 ? "" : " or is not mapped for this division";
                        return new FunctionResponse() { status = "error", result = $"Account is not registered{divMsg}." };
                    }
                    // This and most of the later queries are keyed by the ACID from the base row,
                    // not by the `acid` argument. For "C", that is the member's linked account.
                    string additionalInfoSQL = $@"SELECT 
                            CATEGORY as category,
                            CRLIMIT as crLimit,
                            CRPERIOD as creditDays,
                            IS_OVERSEAS_PARTY as isOverSeasCustomer,
                            ra.AREA_ID as area,
                            a.area_name as areaName,
                            state as province,
                            DISTRICT as district,
                            CONTRACTPRICEID as contractPrice,
                            supType,
                            activate as ledgerStatus,
                            ra.common as isCommon,
                            salesmanid as dealingSalesman,
                            isNull(ra.isVendorWOReg, 0) isVendorWOReg,
                            ra.billTrack,
                            ra.IsPrimaryVendor,
                            ra.PrimaryVendor, 
                            PV.ACNAME PrimaryVendorName,
                            ra.allowTaxOverride,
                            ra.taxOverrideMode as overrideMode
                        FROM RMD_ACLIST ra 
                        LEFT JOIN tblarea a ON ra.AREA_ID = a.AREA_ID 
                        LEFT JOIN (SELECT ACID,ACNAME FROM RMD_ACLIST) PV ON PV.ACID = ra.PrimaryVendor
                        WHERE ra.ACID = @Acid";
                    // Null when the account has no `RMD_ACLIST` row; this case is handled below.
                    var additionalInfo = await dbConnection.QueryFirstOrDefaultAsync<AdditionalInfo>(additionalInfoSQL, new { Acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    // Account classification fields; the object later becomes `customerType` in
                    // the response.
                    var result = await dbConnection.QueryFirstOrDefaultAsync<CustomerPartyAccount>("SELECT type, parent, ptype,acType, termsAndConditions,MAPID mapId from rmd_aclist where acid = @acid", new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    var additionalDetails = await dbConnection.QueryFirstOrDefaultAsync<AdditionalDetails>("SELECT CreditRemindDays from RMD_ACLIST_ADDITIONALINFO where acid = @acid", new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    // Uses the `DivisionWiseCustomerListing` setting rather than
                    // `DIVISIONWISEACLISTING`. When it is 1, an empty `CustomerPartyAccount` is
                    // created so that `divList` is still returned even when no account row exists.
                    if (result != null || settings.DivisionWiseCustomerListing == 1)
                    {
                        result = result ?? new CustomerPartyAccount();
                        // The division list is derived from the base row's DIV.
                        result.divList = GetDivisions(dbConnection, customerInfo?.DIV);
                    }
                    // First attempt: membership whose MEMID equals the raw `acid`, which matches
                    // directly for "C".
                    string membershipInformationSQL = @"Select gender,DOB as dateOfBirth,WAD as weddingAniversary,SCHEMEID as membershipScheme,reg_date as membershipStartDate, validity as membsershipEndDate,EDATE,BARCODE as membershipBarcode,OFFICE as workingOrganization,DEG as designation, activate as ledgerStatus, ISMEMBER,DIV,SALESMANID,CustomerType,category from Membership where MEMID=@Acid";
                    var membershipInfo = await dbConnection.QueryFirstOrDefaultAsync<MemberCustomer>(membershipInformationSQL, new { Acid = new DbString { Value = acid, Length = 200, IsAnsi = true } });
                    // Fallback lookup by CUSTID. For "V", CUSTID is the linked MEMID, so this
                    // finds the member behind an account id; for other types CUSTID equals ACID.
                    if (membershipInfo == null)
                    {
                        membershipInfo = await dbConnection.QueryFirstOrDefaultAsync<MemberCustomer>("Select gender,DOB as dateOfBirth,WAD as weddingAniversary,SCHEMEID as membershipScheme,reg_date as membershipStartDate, validity as membsershipEndDate,EDATE,BARCODE as membershipBarcode,OFFICE as workingOrganization,DEG as designation, activate as ledgerStatus, ISMEMBER,DIV,SALESMANID,CustomerType,category from Membership where MEMID=@Acid", new { Acid = new DbString { Value = customerInfo.CUSTID, Length = 200, IsAnsi = true } });
                    }
                    // The next four queries return zero or more rows each, and each is converted
                    // to a list in the response.
                    string contactPersonsSql = "SELECT ACID, CONTACTNAME as name, CCONTACT_A as contact, CDESIGNATION as designation, CCONTACT_B as email FROM PARTY_ADDITIONALINFO WHERE ACID = @ACID";
                    var contactPersons = await dbConnection.QueryAsync<ContactPerson>(contactPersonsSql, new { ACID = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    string shippingAdressSQL = "SELECT name, address, phone, remarks, division, type, warehouse, description, parent, acid, isdefault, locationmap FROM LOCATION where acid = @acid";
                    var shippingAdress = await dbConnection.QueryAsync<ShippingAdress>(shippingAdressSQL, new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    string bankInformationSQL = "SELECT acid, bankCode, bankName, bankAccountNumber, bankAccountName, isDefault from RMD_ACLIST_BANKLIST where acid = @acid";
                    var bankInformation = await dbConnection.QueryAsync<BankInformation>(bankInformationSQL, new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    string salesTargetSql = "SELECT ACID, PHISCALID,SHARWAN as shrawanTarget,BHADRA as bhadraTarget,ASHWIN as ashwinTarget,KARTIK as kartikTarget, MANGSHIR as mangsirTarget,PAUSH as poushTarget,MAGH as maghTarget,FALGUN as falgunTarget,CHAITRA as chaitraTarget,BAISHAKH as baisakhTarget,JESTHA as jesthaTarget,ASHAD as asadhTarget,TARGET_AMOUNT as yearlyTarget, STAMP,TRNUSER FROM PARTY_SALESTARGET WHERE ACID = @acid";
                    // At most one sales-target row is taken per account. Monthly columns are
                    // renamed to camelCase target fields.
                    var salesTarget = await dbConnection.QueryFirstOrDefaultAsync<SalesTarget>(salesTargetSql, new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });
                    string documentSql = "SELECT Acid,DocHeadingId,FileName as documentFileName,FileExtension as documentExtenstion, Path, DocumentHeading from uploadfilenames where acid = @acid";
                    var document = await dbConnection.QueryAsync<DocumentUpload>(documentSql, new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });

                    // When no documents are stored under the account id, a retry looks them up
                    // under CUSTID.
                    if (document.Count() == 0)
                    {
                        document = await dbConnection.QueryAsync<DocumentUpload>("SELECT Acid,DocHeadingId,FileName as documentFileName,FileExtension as documentExtenstion, Path, DocumentHeading from uploadfilenames where acid = @acid", new { Acid = new DbString { Value = customerInfo.CUSTID, Length = 200, IsAnsi = true } });
                    }

                    // The `if exists` guard runs the select only when a `PartyEmails` table is
                    // present in the database.
                    string partyEmailSql = @"if exists(select * from information_schema.tables where table_name = 'PartyEmails')
                        SELECT p.ACID,p.VoucherTypeID,e.VoucherType, e.VoucherName, p.Email FROM PartyEmails p inner join EmailVchrType e on e.ID = p.VoucherTypeID WHERE ACID = @acid";
                    var partyEmails = await dbConnection.QueryAsync<PartyEmails>(partyEmailSql, new { acid = new DbString { Value = customerInfo.ACID, Length = 200, IsAnsi = true } });

                    // This runs synchronously, unlike the other queries. It reads the membership by
                    // CUSTID, the member linked to the account for "V". ExecuteScalar<int> yields
                    // 0 when no membership row exists, so ledgerStatus defaults to 0 for accounts
                    // that are not members.
                    var statusLedger = dbConnection.ExecuteScalar<int>("Select activate as ledgerStatus from Membership where MEMID=@acid", new { acid = new DbString { Value = customerInfo.CUSTID, Length = 200, IsAnsi = true } });

                    // `ledgerStatus` from `RMD_ACLIST` wins. The membership-based `statusLedger`
                    // is used only when that value is null or when no additional-info row exists.
                    if(additionalInfo != null)
                    {
                        if(additionalInfo?.ledgerStatus == null)
                        {
                            additionalInfo.ledgerStatus = statusLedger;
                        }
                        additionalInfo.membershipInfo = membershipInfo;
                        // `createMember` mirrors the membership's ISMEMBER flag, or is 0 when no
                        // membership was found by either lookup.
                        additionalInfo.createMember = membershipInfo == null ? 0 : membershipInfo.ISMEMBER;
                    }
                    else
                    {
                        // A blank `AdditionalInfo` is created so the response always carries this
                        // block, even for ids without an `RMD_ACLIST` row.
                        additionalInfo = new AdditionalInfo();
                        additionalInfo.ledgerStatus = statusLedger;
                        additionalInfo.membershipInfo = membershipInfo;
                        additionalInfo.createMember = membershipInfo == null ? 0 : membershipInfo.ISMEMBER;
                    }

                    var customerMergeInfo = new CustomerInfo();
                    // Waste-management details are filled only when this setting is 1. Otherwise
                    // `customerInfo` in the response is an empty `CustomerInfo`.
                    if (settings.EnableWasteMgtFeatures == 1)
                    {
                        // These fields come from the membership row and stay null when no
                        // membership was found.
                        customerMergeInfo.Branch = membershipInfo?.DIV;
                        customerMergeInfo.SalesManId = membershipInfo?.SALESMANID;
                        customerMergeInfo.CustomerType = membershipInfo?.CustomerType;
                        customerMergeInfo.CustomerCategory = membershipInfo?.category;
                        customerMergeInfo.CustomerStatus = statusLedger;

                        string wsfCustomerDetail = @"SELECT CustomerId,Municipality,Street,WardNo,HouseNo,VATRetainable,TDSApplicable,MonthlyCharge,Effective_Date_AD,Enrollment_Date_AD,BillUpToDate_AD,HasTransaction,AdditionalPhone,notPanRegistered,DiscountFrom,DiscountTo,DiscountRate 
                                                FROM WasteManagement.tblCustomerDetailInfo WHERE CustomerId=@CustomerId";

                        // This lookup is keyed by the raw `acid` argument, not by the resolved
                        // ACID or CUSTID.
                        customerMergeInfo.customerDetailInfo = await dbConnection.QueryFirstOrDefaultAsync<CustomerDetailInfo>(wsfCustomerDetail, new { CustomerId = new DbString { Value = acid, Length = 200, IsAnsi = true } });

                        if ( customerMergeInfo.customerDetailInfo != null)
                        {
                            // Picks the rate row with the highest RateID for this customer. The
                            // scalar is null when no rate row exists.
                            string SqlFindLatestRate = $@"SELECT Top 1 RateID FROM WasteManagement.tblCustomerRate WHERE CustomerId=@CustomerId order by RateID desc";
                            customerMergeInfo.customerDetailInfo.RateID = await dbConnection.ExecuteScalarAsync<decimal?>(SqlFindLatestRate, new { CustomerId = new DbString { Value = acid, Length = 200, IsAnsi = true } });
                            // Monthly recurring is enabled exactly when at least one rate row
                            // exists. For example, RateID 12 gives true, and null gives false.
                            customerMergeInfo.customerDetailInfo.EnableMonthlyRecurring = customerMergeInfo.customerDetailInfo.RateID == null ? false : true;
                            if (customerMergeInfo.customerDetailInfo.Effective_Date_AD.HasValue)
                            {
                                // Each date is converted to its BS counterpart through a helper
                                // given the connection string, and only when the AD date has a
                                // value, so missing dates leave the BS fields unset.
                                customerMergeInfo.customerDetailInfo.Effective_Date_BS = GeneralMethods.GetBSDate(customerMergeInfo.customerDetailInfo.Effective_Date_AD.Value, connectionString);
                            }
                            if (customerMergeInfo.customerDetailInfo.Enrollment_Date_AD.HasValue)
                            {
                                customerMergeInfo.customerDetailInfo.Enrollment_Date_BS = GeneralMethods.GetBSDate(customerMergeInfo.customerDetailInfo.Enrollment_Date_AD.Value, connectionString);
                            }
                            if (customerMergeInfo.customerDetailInfo.BillUpToDate_AD.HasValue)
                            {
                                customerMergeInfo.customerDetailInfo.BillUpToDate_BS = GeneralMethods.GetBSDate(customerMergeInfo.customerDetailInfo.BillUpToDate_AD.Value, connectionString);
                            }
                        }
                    }

                    // Response shape: nullable flags from the base row default to 0, `hasLedger`
                    // defaults to 1, `parentGroup` defaults to an empty string, and `customerType`
                    // becomes an empty object when no classification row was found.
                    var info = new
                    {
                        acid = customerInfo.ACID,
                        custId = customerInfo.CUSTID,
                        customerCode = customerInfo.CUSTOMERCODE,
                        custName = customerInfo.CUSTNAME,
                        parentGroup = customerInfo.PARENTGROUP ?? "",
                        address = customerInfo.ADDRESS,
                        panNo = customerInfo.PANNO,
                        phone = customerInfo.PHONE,
                        mobileNo = customerInfo.MOBILENO,
                        email = customerInfo.EMAIL,
                        status = customerInfo.status != null ? customerInfo.status : 0,
                        hasSubLedger = customerInfo.hasSubLedger == null ? 0 : customerInfo.hasSubLedger,
                        costCenterApplicable = customerInfo.costCenterApplicable == null ? 0 : customerInfo.costCenterApplicable,
                        hasLedger = customerInfo?.HasLedger ?? 1,
                        additionalInfo = additionalInfo,
                        contactPersons = contactPersons.ToList(),
                        locations = shippingAdress.ToList(),
                        bankInformation = bankInformation.ToList(),
                        salesTarget = salesTarget,
                        documents = document.ToList(),
                        customerType = result == null ? new object() : result,
                        balanceAmount = GetBalanceAmount(dbConnection, customerInfo.ACID, ptype),
                        wsmCustomerCode = settings.EnableWasteMgtFeatures == 1 ? GetWSMCustomerCode(customerInfo.CUSTID) : null,
                        emailList = partyEmails.ToList(),
                        additionalDetails = additionalDetails,
                        customerInfo = customerMergeInfo
                    };
                    // Success carries the anonymous object above as `result`.
                    return new FunctionResponse() { status = "ok", result = info };
                }
                catch (Exception e)
                {
                    // Only the message is returned; the exception itself is not rethrown.
                    return new FunctionResponse() { status = "error", result = e.Message };
                }
            }
        }
    }
}
