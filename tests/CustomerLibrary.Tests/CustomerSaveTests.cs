/*
 * Tests the party save paths end to end: each test saves through module.SaveParty or posts to a
 * route, then reads the written rows straight from the database with module.Scalar. Acid and
 * CustId take the account and member ids from result2. Work that lands after the response, such as
 * the branch sync and the account cache, is polled with ModuleFixture.Eventually. Tests that
 * switch a SETTING flag, rename a table or move a URL undo it in finally, since the database
 * outlives each test and other tests expect the defaults.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using GrpcCacheClientHelper;
using GrpcCacheClientHelper.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using CustomerLibrary.Features.Customers;
using static CustomerLibrary.Tests.ModuleFixture;

namespace CustomerLibrary.Tests;

[Collection("module")]
public class CustomerSaveTests(ModuleFixture module)
{
    static string Acid(JsonElement saved) => saved.GetProperty("result2").GetProperty("acid").GetString()!;
    static string CustId(JsonElement saved) => saved.GetProperty("result2").GetProperty("custId").GetString()!;

    [Fact]
    public async Task SaveCustomerProfile_adds_customers_with_account_membership_log_and_sync()
    {
        // Seeding area 70 first makes MAX at least 70, so area is one past the highest id, at
        // least 71, and the first customer is expected to get that AREA_ID, compared as text.
        module.Sql("INSERT INTO tblArea (AREA_ID, AREA_NAME) VALUES (70, 'Lalitpur')");
        int area = module.Scalar<int>("SELECT MAX(AREA_ID) + 1 FROM tblArea");
        var first = await module.SaveParty("add", Party("C", "Asha Stores", "9811000001"));
        var second = await module.SaveParty("add", Party("C", "Bikash Mart", "9811000002"));

        Assert.Equal("Customer saved successfully.", first.GetProperty("result").GetString());
        Assert.NotEqual(Acid(first), Acid(second));
        Assert.Equal("Asha Stores", module.Scalar<string>("SELECT ACNAME FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(first) }));
        Assert.Equal("Bikash Mart", module.Scalar<string>("SELECT ACNAME FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(second) }));
        // Customers go under PAG02, so the path is AC\PA\PAG02\, then the new acid and a closing
        // backslash.
        Assert.Equal(@$"AC\PA\PAG02\{Acid(first)}\", module.Scalar<string>("SELECT acidPath FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(first) }));
        Assert.Equal(area.ToString(), module.Scalar<string>("SELECT AREA_ID FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(first) }));
        // The membership row, keyed by custId, points both ACCOUNT and CNO at the new account.
        Assert.Equal(Acid(first), module.Scalar<string>("SELECT ACCOUNT FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(first) }));
        Assert.Equal(Acid(first), module.Scalar<string>("SELECT CNO FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(first) }));
        // The LIKE on the second acid must find exactly one Customer Profile working-log row.
        Assert.Equal(1, module.Scalar<int>("SELECT COUNT(*) FROM tblUserWorkingLog WHERE FormName = 'Customer Profile' AND WorkDetail LIKE @acid", new { acid = $"%{Acid(second)}%" }));
        // The sync lands after the response, so api/syncedParties is polled until it answers for
        // the first acid; a non-success answer counts as not yet.
        var synced = await ModuleFixture.Eventually(async () =>
        {
            var response = await module.Servers.GetAsync($"api/syncedParties/{Acid(first)}");
            return response.IsSuccessStatusCode ? (JsonElement?)await response.Content.ReadFromJsonAsync<JsonElement>() : null;
        });
        Assert.Equal(CustId(first), synced.Value.GetProperty("membership").GetProperty("MEMID").GetString());
        // The cast requires the host to register InMemoryAccountCache as the write-through
        // service; its Accounts fill in after the save, hence Eventually.
        var cache = (InMemoryAccountCache)module.Services.GetRequiredService<IGrpcCacheWriteThroughService>();
        var cached = await ModuleFixture.Eventually(() => Task.FromResult(cache.Accounts.GetValueOrDefault(Acid(second))));
        Assert.Equal("Bikash Mart", cached.Acname);
    }

    [Fact]
    public async Task SaveCustomerProfile_edits_a_customer_and_logs_the_old_row()
    {
        var added = await module.SaveParty("add", Party("C", "Chitra Traders", "9811000011"));

        // The edit passes the acid and custId from the add; province lands in RMD_ACLIST.STATE,
        // the new name reaches MEMBERSHIP.FNAME, and the old name must be kept in LOG_RMD_ACLIST
        // with action edit.
        var edited = await module.SaveParty("edit", Party("C", "Chitra Traders Pvt", "9811000011", new { ledgerStatus = 1, province = "Bagmati" }, Acid(added), CustId(added)));

        Assert.Equal("ok", edited.GetProperty("status").GetString());
        Assert.Equal("Chitra Traders Pvt", module.Scalar<string>("SELECT ACNAME FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(added) }));
        Assert.Equal("Bagmati", module.Scalar<string>("SELECT STATE FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(added) }));
        Assert.Equal("Chitra Traders Pvt", module.Scalar<string>("SELECT FNAME FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(added) }));
        Assert.Equal("Chitra Traders", module.Scalar<string>("SELECT ACNAME FROM LOG_RMD_ACLIST WHERE ACID = @acid AND action = 'edit'", new { acid = Acid(added) }));
    }

    [Fact]
    public async Task SaveCustomerProfile_adds_a_vendor_under_the_vendor_group_without_membership()
    {
        // A vendor goes under PAG01 and, unlike a customer, gets no MEMBERSHIP row.
        var vendor = await module.SaveParty("add", Party("V", "Dipak Suppliers", "9811000021"));

        Assert.Equal("Vendor saved successfully.", vendor.GetProperty("result").GetString());
        Assert.Equal("PAG01", module.Scalar<string>("SELECT PARENT FROM RMD_ACLIST WHERE ACID = @acid AND PType = 'V'", new { acid = Acid(vendor) }));
        Assert.Equal(0, module.Scalar<int>("SELECT COUNT(*) FROM MEMBERSHIP WHERE ACCOUNT = @acid", new { acid = Acid(vendor) }));
    }

    [Fact]
    public async Task SaveCustomerProfile_refuses_a_duplicate_mobile_number_and_a_request_without_data()
    {
        await module.SaveParty("add", Party("C", "Elina Shop", "9811000031"));

        // Posted through CreateClient so the 400 status and the raw body can be checked; the first
        // save already holds this mobile number.
        var response = await module.CreateClient().PostAsJsonAsync("/api/v1/saveCustomerProfile", new { mode = "add", data = Party("C", "Another Shop", "9811000031") });
        // A body without data is answered with the message Object is null.
        var empty = await module.Post("/api/v1/saveCustomerProfile", new { mode = "add" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Duplicate Mobile Number '9811000031' detected.", await response.Content.ReadAsStringAsync());
        Assert.Equal(0, module.Scalar<int>("SELECT COUNT(*) FROM RMD_ACLIST WHERE ACNAME = 'Another Shop'"));
        Assert.Equal("Object is null", empty.GetProperty("message").GetString());
    }

    [Fact]
    public async Task SaveCustomerProfile_undoes_the_save_when_a_log_row_fails()
    {
        // With sales targets on, the save must write Log_PARTY_SALESTARGET; renaming that table
        // makes the write fail, and since no Ujjwal Traders row may remain, the whole save must
        // roll back.
        module.Sql("UPDATE SETTING SET ENABLESALES_TARGET = 1; ALTER TABLE Log_PARTY_SALESTARGET RENAME TO Log_PARTY_SALESTARGET_away");
        try
        {
            var saved = await module.SaveParty("add", new { acid = "", customerName = "Ujjwal Traders", mobile = "9811000111", isCustomerLedger = 1, status = 1, AdditionalInfo = new { ledgerStatus = 1 }, customerPartyAccount = new { pType = "C", type = "A" }, salesTarget = new { yearlyTarget = 5000 } });

            Assert.Contains("Log_PARTY_SALESTARGET", saved.GetProperty("message").GetString());
            Assert.Equal(0, module.Scalar<int>("SELECT COUNT(*) FROM RMD_ACLIST WHERE ACNAME = 'Ujjwal Traders'"));
        }
        finally
        {
            // Renamed back in finally so later saves with targets find the table.
            module.Sql("ALTER TABLE Log_PARTY_SALESTARGET_away RENAME TO Log_PARTY_SALESTARGET; UPDATE SETTING SET ENABLESALES_TARGET = 0");
        }
    }

    [Fact]
    public async Task SyncPartyMaster_reports_a_sync_the_branch_server_refuses()
    {
        var url = module.Scalar<string>("SELECT SaveSalesTranBaseUrl FROM SETTING");
        // The branch base URL gets missing/ appended, a path where the branch server refuses the
        // sync; the old URL is restored in finally.
        module.Sql("UPDATE SETTING SET SaveSalesTranBaseUrl = @missing", new { missing = url + "missing/" });
        try
        {
            // The service is resolved from a new scope and called directly with PAHO1, not through
            // a route.
            using var scope = module.Services.CreateScope();

            var response = await scope.ServiceProvider.GetRequiredService<ICustomerService>().SyncPartyMaster("PAHO1");

            Assert.Equal("error", response.status);
        }
        finally
        {
            module.Sql("UPDATE SETTING SET SaveSalesTranBaseUrl = @url", new { url });
        }
    }

    [Fact]
    public async Task SaveCustomerProfile_adds_and_edits_a_chart_of_accounts_entry()
    {
        // pType A with parent EX saves a chart-of-accounts entry, not a party; its acid is
        // expected to start with EXHO, the parent code then HO.
        var added = await module.SaveParty("add", new { customerName = "Telephone Charges", AdditionalInfo = new { ledgerStatus = 1 }, customerPartyAccount = new { pType = "A", type = "A", parent = "EX" } });
        var acid = Acid(added);
        // The edit sends the acid both at the top and inside customerPartyAccount.
        var edited = await module.SaveParty("edit", new { acid, customerName = "Phone and Internet", AdditionalInfo = new { ledgerStatus = 1 }, customerPartyAccount = new { acid, pType = "A", type = "A", parent = "EX" } });

        Assert.StartsWith("EXHO", acid);
        Assert.Equal("Chart Of Accounts is saved Successfully", edited.GetProperty("result").GetString());
        Assert.Equal("Phone and Internet", module.Scalar<string>("SELECT ACNAME FROM RMD_ACLIST WHERE ACID = @acid", new { acid }));
    }

    [Fact]
    public async Task Quick_saves_build_the_party_and_save_it()
    {
        // Each quick route takes its own field names: name and mobNo, CUSTNAME and MOBILENO, and a
        // parent given by the name Vendors.
        var quick = await module.Post("/api/v1/saveQuickCustomerProfile", new { mode = "add", data = new { name = "Gopal Kirana", mobNo = "9811000041", pType = "C", LedgerAc = true, STATUS = 1 } });
        var legacy = await module.Post("/api/v1/fastBilling/saveLegacyQuickCustomer", new { mode = "add", data = new { CUSTNAME = "Hira Walk-in", MOBILENO = "9811000042" } });
        var withParent = await module.Post("/api/v1/saveQuickCustomerProfileWithParent", new { mode = "add", data = new { name = "Indra Wholesale", mobNo = "9811000043", pan = "601100043", pType = "V", LedgerAc = true, STATUS = 1, parent = "Vendors" } });

        Assert.Equal("PAG02", module.Scalar<string>("SELECT PARENT FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(quick) }));
        // The legacy quick save makes only a member: result2 has a null acid and the MEMBERSHIP
        // row has no ACCOUNT.
        Assert.Equal(JsonValueKind.Null, legacy.GetProperty("result2").GetProperty("acid").ValueKind);
        Assert.Equal("Hira Walk-in", module.Scalar<string>("SELECT FNAME FROM MEMBERSHIP WHERE MEMID = @memid AND ACCOUNT IS NULL", new { memid = CustId(legacy) }));
        // The parent named Vendors must resolve to group PAG01.
        Assert.Equal("PAG01", module.Scalar<string>("SELECT PARENT FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(withParent) }));
    }

    [Fact]
    public async Task ToggleCustomerStatus_flips_the_member_or_the_account_and_refreshes_the_cache()
    {
        var customer = await module.SaveParty("add", Party("C", "Januka Store", "9811000051"));
        var vendor = await module.SaveParty("add", Party("V", "Kamal Supplies", "9811000052"));
        var cache = (InMemoryAccountCache)module.Services.GetRequiredService<IGrpcCacheWriteThroughService>();
        // Waits until the customer's save reaches the cache, then empties it, so the entry seen at
        // the end can only come from the toggle.
        await ModuleFixture.Eventually(() => Task.FromResult(cache.Accounts.GetValueOrDefault(Acid(customer))));
        cache.Accounts.Clear();

        // A customer is toggled by custId and flips MEMBERSHIP.ACTIVATE, a vendor by acid and
        // flips RMD_ACLIST.ACTIVATE; both start active, so each must end at 0.
        await module.CreateClient().PostAsync($"/api/v1/toggleCustomerStatus/C?acid={CustId(customer)}", null);
        await module.CreateClient().PostAsync($"/api/v1/toggleCustomerStatus/V?acid={Acid(vendor)}", null);

        Assert.Equal(0, module.Scalar<int>("SELECT ACTIVATE FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(customer) }));
        Assert.Equal(0, module.Scalar<int>("SELECT ACTIVATE FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(vendor) }));
        Assert.NotNull(await ModuleFixture.Eventually(() => Task.FromResult(cache.Accounts.GetValueOrDefault(Acid(customer)))));
    }

    [Fact]
    public async Task DeleteCustomer_deactivates_a_party_and_refuses_one_with_transactions()
    {
        var customer = await module.SaveParty("add", Party("C", "Laxmi Traders", "9811000061"));
        var used = await module.SaveParty("add", Party("V", "Madan Suppliers", "9811000062"));
        // A credit row in RMD_TRNTRAN gives the vendor a transaction, so its delete must be
        // refused with 400.
        module.Sql("INSERT INTO RMD_TRNTRAN (VCHRNO, A_ACID, CRAMNT) VALUES ('PI1', @acid, 500)", new { acid = Acid(used) });

        var refused = await module.CreateClient().PostAsync($"/api/v1/deleteCustomer/V?acid={Acid(used)}", null);
        // The customer is deleted by custId: its member and its account are set inactive, not
        // removed, and a delete row is logged for each.
        var deleted = await module.CreateClient().PostAsync($"/api/v1/deleteCustomer/C?acid={CustId(customer)}", null);

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Contains("with transactions", await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, deleted.StatusCode);
        Assert.Equal(0, module.Scalar<int>("SELECT ISACTIVE FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(customer) }));
        Assert.Equal(0, module.Scalar<int>("SELECT ISACTIVE FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(customer) }));
        Assert.Equal(1, module.Scalar<int>("SELECT COUNT(*) FROM _log_membership WHERE logAction = 'delete' AND MEMID = @memid", new { memid = CustId(customer) }));
        Assert.Equal(1, module.Scalar<int>("SELECT COUNT(*) FROM LOG_RMD_ACLIST WHERE action = 'delete' AND ACID = @acid", new { acid = Acid(customer) }));
    }

    [Fact]
    public async Task CheckDuplicateValidation_follows_the_duplicate_VAT_setting()
    {
        // The checks below treat VAT 601000071 and address Kathmandu as already taken by this
        // vendor.
        await module.SaveParty("add", Party("V", "Nabin Impex", "9811000071"));
        var sameNameAndVat = new { pType = "V", customerName = "Nabin Impex", vatNo = "601000071", address = "Kathmandu" };
        var otherName = new { pType = "V", customerName = "Other Impex", vatNo = "601000071" };
        try
        {
            // With the setting at 0, any reuse of the VAT number is refused, even under another
            // name, and the message ends in a space.
            var strict = await module.Post("/api/v1/checkDuplicateValidation", otherName);
            // At 1, the same name with the same VAT is refused, while another name only asks for
            // confirmation through message confirm.
            module.Sql("UPDATE SETTING SET EnableDuplicateVATforParty = 1");
            var namedRefused = await module.Post("/api/v1/checkDuplicateValidation", sameNameAndVat);
            var namedAlert = await module.Post("/api/v1/checkDuplicateValidation", otherName);
            // At 2, a location refusal also needs the same address: Kathmandu is refused with an
            // empty message, and Pokhara is not refused for its location.
            module.Sql("UPDATE SETTING SET EnableDuplicateVATforParty = 2");
            var locationRefused = await module.Post("/api/v1/checkDuplicateValidation", sameNameAndVat);
            var elsewhere = await module.Post("/api/v1/checkDuplicateValidation", new { pType = "V", customerName = "Nabin Impex", vatNo = "601000071", address = "Pokhara" });

            Assert.Equal("Duplicate VAT Number '601000071' detected. ", strict.GetProperty("result").GetString());
            Assert.StartsWith("Name 'Nabin Impex' with VAT number '601000071' is already registered.", namedRefused.GetProperty("result").GetString());
            Assert.Equal("confirm", namedAlert.GetProperty("message").GetString());
            Assert.Contains("at this location is already registered", locationRefused.GetProperty("result").GetString());
            Assert.Equal("", locationRefused.GetProperty("message").GetString());
            Assert.DoesNotContain("at this location", elsewhere.GetProperty("result").GetString());
        }
        finally
        {
            module.Sql("UPDATE SETTING SET EnableDuplicateVATforParty = 0");
        }
    }

    [Fact]
    public async Task RealignPartyHierarchy_rebuilds_the_paths_from_the_parents()
    {
        var customer = await module.SaveParty("add", Party("C", "Om Bhandar", "9811000081"));
        // Breaks the stored path; the realign route must rebuild it from the parent chain, giving
        // back AC\PA\PAG02\, the acid and a backslash.
        module.Sql("UPDATE RMD_ACLIST SET acidPath = 'WRONG' WHERE ACID = @acid", new { acid = Acid(customer) });

        var response = await module.CreateClient().PostAsync("/api/v1/realignPartyHierarchy", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(@$"AC\PA\PAG02\{Acid(customer)}\", module.Scalar<string>("SELECT acidPath FROM RMD_ACLIST WHERE ACID = @acid", new { acid = Acid(customer) }));
    }

    [Fact]
    public async Task SaveCustomerProfile_saves_the_parts_the_settings_switch_on()
    {
        // Switches every optional part on at once and adds voucher type 1 for the party email to
        // point at; DEFAULT_MEMSCHEME_ID S9 should become the member's scheme.
        module.Sql(@"UPDATE SETTING SET EnableShippingAddress = 1, enableOnlinePayment = 1, ENABLESALES_TARGET = 1, AdditionalInfoCompulsoryInPartyMaster = 1,
                     EnableTrnWiseEmailingFeatures = 1, EnableWasteMgtFeatures = 1, DEFAULT_MEMSCHEME_ID = 'S9';
                     INSERT INTO EmailVchrType (ID, VoucherType, VoucherName) VALUES (1, 'SI', 'Sales Invoice')");
        try
        {
            // Each part feeds a table checked below: contacts into PARTY_ADDITIONALINFO, the two
            // shipping addresses into LOCATION, banks into RMD_ACLIST_BANKLIST, the yearly target
            // into PARTY_SALESTARGET, credit days into RMD_ACLIST_ADDITIONALINFO, emails into
            // PartyEmails, and the detail info into tblCustomerDetailInfo and, from MonthlyCharge
            // 300, tblCustomerRate.
            var saved = await module.SaveParty("add", new
            {
                acid = "",
                customerName = "Pabitra Enterprises",
                mobile = "9811000091",
                isCustomerLedger = 1,
                status = 1,
                AdditionalInfo = new { ledgerStatus = 1 },
                customerPartyAccount = new { pType = "C", type = "A" },
                contactPerson = new[] { new { name = "Pabitra", contact = "9811000092", designation = "Owner", email = "p@example.com" } },
                shippingAdresses = new[] { new { name = "Warehouse", address = "Bhaktapur", acid = "" }, new { name = "Shop", address = "Thimi", acid = "" } },
                bankInformation = new[] { new { bankCode = "NB", bankName = "Nepal Bank", bankAccountNumber = "0101", bankAccountName = "Pabitra Ent." } },
                salesTarget = new { yearlyTarget = 120000, shrawanTarget = 10000 },
                additionalDetails = new { creditRemindDays = 7 },
                partyEmails = new[] { new { VoucherTypeID = 1, Email = "bills@example.com" } },
                customerInfo = new
                {
                    Branch = "HO",
                    CustomerStatus = 1,
                    customerDetailInfo = new { Municipality = "1", Street = "Ring Road", WardNo = 4, MonthlyCharge = 300, Effective_Date_AD = "2026-12-01", EnableMonthlyRecurring = true }
                }
            });

            var acid = Acid(saved);
            var custId = CustId(saved);
            Assert.Equal("ok", saved.GetProperty("status").GetString());
            Assert.Equal("Owner", module.Scalar<string>("SELECT CDESIGNATION FROM PARTY_ADDITIONALINFO WHERE ACID = @acid", new { acid }));
            // Both shipping addresses must become LOCATION rows with DIVISION HO.
            Assert.Equal(2, module.Scalar<int>("SELECT COUNT(*) FROM LOCATION WHERE ACID = @acid AND DIVISION = 'HO'", new { acid }));
            Assert.Equal("0101", module.Scalar<string>("SELECT BANKACCOUNTNUMBER FROM RMD_ACLIST_BANKLIST WHERE ACID = @acid", new { acid }));
            // The yearly target is expected under PHISCALID 82/83.
            Assert.Equal(120000m, module.Scalar<decimal>("SELECT TARGET_AMOUNT FROM PARTY_SALESTARGET WHERE ACID = @acid AND PHISCALID = '82/83'", new { acid }));
            Assert.Equal(7, module.Scalar<int>("SELECT CreditRemindDays FROM RMD_ACLIST_ADDITIONALINFO WHERE ACID = @acid", new { acid }));
            Assert.Equal("bills@example.com", module.Scalar<string>("SELECT Email FROM PartyEmails WHERE ACID = @acid AND VoucherTypeID = 1", new { acid }));
            Assert.Equal("Ring Road", module.Scalar<string>("SELECT Street FROM WasteManagement.tblCustomerDetailInfo WHERE CustomerId = @custId", new { custId }));
            Assert.Equal(300m, module.Scalar<decimal>("SELECT rate FROM WasteManagement.tblCustomerRate WHERE customerId = @custId", new { custId }));
            Assert.Equal("S9", module.Scalar<string>("SELECT SCHEMEID FROM MEMBERSHIP WHERE MEMID = @custId", new { custId }));
        }
        finally
        {
            // Everything switched on above is switched back off, and the default scheme is
            // cleared.
            module.Sql(@"UPDATE SETTING SET EnableShippingAddress = 0, enableOnlinePayment = 0, ENABLESALES_TARGET = 0, AdditionalInfoCompulsoryInPartyMaster = 0,
                         EnableTrnWiseEmailingFeatures = 0, EnableWasteMgtFeatures = 0, DEFAULT_MEMSCHEME_ID = NULL");
        }
    }

    [Fact]
    public async Task A_new_member_without_details_or_end_date_is_saved_until_the_settings_expiry()
    {
        module.Sql("UPDATE SETTING SET DEFAULT_MEMSCHEME_ID = 'S9'");
        try
        {
            // With createMember set and no end date, the member must be valid until today plus 12
            // months; Uma sends no membershipInfo and must still be saved as a member.
            var member = await module.SaveParty("add", Party("C", "Tara Member", "9811000121", new { ledgerStatus = 1, createMember = 1, membershipInfo = new { gender = "F" } }));
            var bare = await module.SaveParty("add", Party("C", "Uma Member", "9811000122", new { ledgerStatus = 1, createMember = 1 }));

            Assert.Equal(DateTime.Today.AddMonths(12), module.Scalar<DateTime>("SELECT VALIDITY FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(member) }));
            Assert.Equal(1, module.Scalar<int>("SELECT ISMEMBER FROM MEMBERSHIP WHERE MEMID = @memid", new { memid = CustId(bare) }));
        }
        finally
        {
            module.Sql("UPDATE SETTING SET DEFAULT_MEMSCHEME_ID = NULL");
        }
    }

    [Fact]
    public async Task A_new_member_takes_its_id_from_the_loyalty_app_when_it_is_on()
    {
        // With the loyalty app on, member ids are LM and a number, and each save takes the next
        // number: LM41 would be followed by LM42.
        module.Sql("UPDATE SETTING SET ENABLE_LOYALTY_APP = 1, DEFAULT_MEMSCHEME_ID = 'S9'");
        try
        {
            var first = await module.SaveParty("add", Party("C", "Rita Loyal", "9811000101", new { ledgerStatus = 1, createMember = 1, membershipInfo = new { gender = "F" } }));
            var second = await module.SaveParty("add", Party("C", "Sunil Loyal", "9811000102", new { ledgerStatus = 1, createMember = 1, membershipInfo = new { gender = "M" } }));

            Assert.Matches("^LM[0-9]+$", CustId(first));
            Assert.Equal(int.Parse(CustId(first)[2..]) + 1, int.Parse(CustId(second)[2..]));
            // The gender from membershipInfo must be stored on the member row.
            Assert.Equal("F", module.Scalar<string>("SELECT GENDER FROM MEMBERSHIP WHERE MEMID = @memid AND ISMEMBER = 1", new { memid = CustId(first) }));
        }
        finally
        {
            module.Sql("UPDATE SETTING SET ENABLE_LOYALTY_APP = 0, DEFAULT_MEMSCHEME_ID = NULL");
        }
    }
}
