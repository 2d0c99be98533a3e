/*
 * Issues new identifiers from the database. Membership numbers come from the 'MEMBERSHIP' row of
 * RMD_SEQUENCES inside the caller's transaction, and sub-ledger ids come from the highest existing
 * SL_ACID. Neither method throws: a failure returns status "error" with the innermost exception
 * message, and success returns status "ok" with the id in RefNo.
 */
using Dapper;
using System;
using System.Data.SqlClient;
using System.Linq;
using CustomerLibrary.Common.Helpers;
using CustomerLibrary.Common.Models;

namespace CustomerLibrary.Services
{
    public class CustomerDataAccess
    {
        public FunctionResponse GetNewMembershipId(string Division, SqlConnection conn, SqlTransaction tran, string terminal)
        {

            try
            {
                // The company INITIAL and PHISCALID are used only to seed a missing sequence row.
                var prefix = conn.ExecuteScalar<string>("SELECT INITIAL FROM COMPANY", null, tran);
                var phScalId = conn.ExecuteScalar<string>("SELECT PHISCALID FROM COMPANY", null, tran);

                // A missing MEMBERSHIP row reads as 0 and is seeded at 1, so the first number
                // issued is 1. The read locks the row until the transaction ends, so a second
                // caller waits and reads the number after this one.
                var curNo = conn.ExecuteScalar<int>("Select CurNo from RMD_SEQUENCES WITH (UPDLOCK, HOLDLOCK) where VNAME = 'MEMBERSHIP'", null, tran);

                if (curNo == 0)
                {
                    string vName = "MEMBERSHIP";
                    string insertQry = @"insert into RMD_SEQUENCES(VNAME,AUTO,Start,CurNo,DIVISION,PhiscalID,DIV)
                                values(@VNAME, 1, 1, 1, @DIVISION, @PhiscalID, @DIVISION)";
                    conn.Execute(insertQry, new
                    {
                        VNAME = vName,
                        DIVISION = prefix,
                        PhiscalID = phScalId,
                    }, tran);
                    curNo = 1;
                }

                // The number issued is the value read before the increment, so CurNo is left
                // holding the next one to hand out. For example, CurNo 5 with Division "D1" gives
                // "D1PA5" and leaves CurNo at 6.
                string result = curNo.ToString();

                //update sequence
                conn.Execute("Update RMD_SEQUENCES  set CurNo = Curno + 1  where VNAME = 'MEMBERSHIP'", null, tran);

                {
                    // With web terminals enabled, a non-empty terminal replaces Division as the
                    // prefix, e.g. "T2PA5".
                    if (DbHelper.settings.enableWebTerminal && !String.IsNullOrEmpty(terminal))
                    {
                        return new FunctionResponse() { status = "ok", RefNo = terminal + "PA" + result };
                    }
                    else
                    {
                        return new FunctionResponse() { status = "ok", RefNo = Division + "PA" + result };
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors come back as data, so any sequence writes already made stay pending in
                // tran until its owner commits or rolls back.
                return new FunctionResponse() { status = "error", result = ex.GetBaseException().Message };
            }
        }

        public FunctionResponse GetNewSubLedgerId(SqlConnection conn)
        {

            try
            {
                // Skips the two-character prefix, reads up to 20 following characters as an int
                // and adds one; an empty table gives 1. For example, a highest id of SL41 gives
                // "SL42". No row is written here, and no transaction is used.
                var subLedgerNo = conn.ExecuteScalar<int>("SELECT ISNULL(MAX(cast(substring(SL_ACID,3,20) as int))+1,1) FROM RMD_SUBLEDGER_ACLIST");
                string newSubLedgerId = "SL" + subLedgerNo.ToString();
                return new FunctionResponse() { status = "ok", RefNo = newSubLedgerId };

            }
            catch (Exception ex)
            {
                return new FunctionResponse() { status = "error", result = ex.GetBaseException().Message };
            }
        }

    }
}
