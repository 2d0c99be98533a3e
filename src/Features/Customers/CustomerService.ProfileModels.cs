/*
 * Declares two property-only data holders nested in CustomerService: custProfile carries a
 * customer's contact, registration and membership values, and partyObj carries a party account's
 * identity, address, tax and credit details. Neither type has behaviour or checks, so whatever
 * sets the properties decides what they hold.
 */
using CustomerLibrary.Domain.Entity;
using CustomerLibrary.Common.Models;
using ImsPosLibraryCore.BusinessModels;
using System.Data.SqlClient;
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using ImsPosLibraryCore.Models;
using System.Net.Http;
using Newtonsoft.Json;
using ClosedXML.Excel;
using GrpcCacheClientHelper;
using System;
using Microsoft.CSharp;

namespace CustomerLibrary.Features.Customers
{
    public partial class CustomerService : ICustomerService
    {
        public partial class custProfile
        {
            public string EMAIL { get; set; }
            public string MOBILENO_REG_IN { get; set; }
            public string ACCOUNT { get; set; }
            /// <summary>
            /// ISMEMBER, ACTIVATE and ISACTIVE are plain ints, so a profile where they are never
            /// set reads as 0 for each.
            /// </summary>
            public int ISMEMBER { get; set; }
            public int ACTIVATE { get; set; }
            public int ISACTIVE { get; set; }
            public string VALIDITY { get; set; }
            /// <summary>
            /// REG_DATE is not nullable, so an unset value reads as DateTime.MinValue, while DOB,
            /// WAD and EDATE below stay null when unset.
            /// </summary>
            public DateTime REG_DATE { get; set; }
            public string ValidateSchemeID { get; set; }
            public string GENDER { get; set; }
            public DateTime? DOB { get; set; }
            public DateTime? WAD { get; set; }
            public string OFFICE { get; set; }
            public DateTime? EDATE { get; set; }
            public string BARCODE { get; set; }
            public string DEG { get; set; }
            public string CNO { get; set; }
            public int HasLedger { get; set; }
            public string DIV { get; set; }
            public string Origin { get; set; }
            public string CustomerType { get; set; }
            public string SALESMANID { get; set; }
            public string CATEGORY { get; set; }
            public string trnUser { get; set; }
        }

        /// <summary>
        /// Holds a party account record whose values, numeric-looking ones included, are kept as
        /// strings; only ISACTIVE is typed as an int.
        /// </summary>
        public class partyObj
        {
            public string ACID { get; set; }
            public string ACCODE { get; set; }
            public string ACNAME { get; set; }
            public string ADDRESS { get; set; }
            public string VATNO { get; set; }
            public string GEO { get; set; }
            /// <summary>
            /// CRLIMIT and CRPERIOD are strings, so arithmetic on them needs parsing first, and
            /// empty or non-numeric text is accepted here as is.
            /// </summary>
            public string CRLIMIT { get; set; }
            public string CRPERIOD { get; set; }
            public string PTYPE { get; set; }
            public string PHONE { get; set; }
            public string PANNO { get; set; }
            public string EMAIL { get; set; }
            public string PARENT { get; set; }
            public int ISACTIVE { get; set; }
            public string DIV { get; set; }
            public string ACTYPE { get; set; }
        }
    }
}
