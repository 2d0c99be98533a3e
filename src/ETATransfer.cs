/*
 * Saves one transfer document, passed in as a TransferMaster, into three tables over the given
 * connection, and returns the new master key and the document number. The master row goes into
 * RF_FISMASTER first. The MASTERSATIRID that insert returns is the link that every later row and
 * call carries. Each TransferDetail then becomes one RF_FISHAREKET row, and those stored rows are
 * read back grouped by HARKDVYUZ to write one RF_FISTOPLAM row per group. Last,
 * SP_RFCREATEDISPATCHORDER runs with that key. Master_ is also changed in place: FISEVRAKNO2 may
 * be filled in and MASTERSATIRID is set.
 */
using System;
using System.Linq;
using SF.SFSystem.SFData;
using SF.SFSystem.SFData.Enums;
using SF.SFSystem.SFData.Helpers;
using System.Data;

/// <summary>
/// Holds no fields, only the static DoETATransfer, so each call works only with the master object
/// and the connection it is given, and calls share no state through this class.
/// </summary>
public class ETATransfer
{
    /// <summary>
    /// Runs every insert, the totals query and the procedure call on Cnn_, one statement at a time
    /// through Helper. The result carries Master_.FISEVRAKNO1 as DocumentNo and the key from the
    /// master insert as MasterRowId. Before returning, that key is also written back to
    /// Master_.MASTERSATIRID, so the caller's object and the result agree.
    /// </summary>
    public static ReturnETATransfer DoETATransfer(string CustomCode_, TransferMaster Master_, Connection Cnn_)
    {
        //master
        int p_ID_MASTERSATIRID = 0;
        // This column set is used only for the master insert. The using block disposes it as soon
        // as the inner insert block ends, before any detail work starts.
        using (ColumnCollection cls = new ColumnCollection())
        {
            // FISROWID gets a fresh GUID in its default 36-character hyphenated text form. It is
            // made here on each call and never taken from Master_, so two calls with the same
            // master data still produce different FISROWID values.
            cls.AddInsertColumn("FISROWID", DbType.String, Guid.NewGuid().ToString());
            // From here on, each column copies the Master_ property of the same name with the
            // DbType given beside it. The first argument alone picks the target column, so a
            // property passed under the wrong column name would still be stored without complaint.
            // The integer fields come first.
            cls.AddInsertColumn("MODULID", DbType.Int32, Master_.MODULID);
            cls.AddInsertColumn("FISTIP", DbType.Int32, Master_.FISTIP);
            cls.AddInsertColumn("FATFISREFNO", DbType.Int32, Master_.FATFISREFNO);
            cls.AddInsertColumn("IRSFISREFNO", DbType.Int32, Master_.IRSFISREFNO);
            cls.AddInsertColumn("CARFISREFNO", DbType.Int32, Master_.CARFISREFNO);
            cls.AddInsertColumn("FISTEVNO", DbType.Int32, Master_.FISTEVNO);
            cls.AddInsertColumn("FISOTVKDVBLOKAJ", DbType.Int32, Master_.FISOTVKDVBLOKAJ);
            cls.AddInsertColumn("FISKAPALIFLAG", DbType.Int32, Master_.FISKAPALIFLAG);
            cls.AddInsertColumn("FISTESLIMFLAG", DbType.Int32, Master_.FISTESLIMFLAG);
            cls.AddInsertColumn("FISOTVFLAG", DbType.Int32, Master_.FISOTVFLAG);
            cls.AddInsertColumn("FISTRNREFNO", DbType.Int32, Master_.FISTRNREFNO);
            cls.AddInsertColumn("FISTRNTIPI", DbType.Int32, Master_.FISTRNTIPI);
            cls.AddInsertColumn("FISSEVNO", DbType.Int32, Master_.FISSEVNO);
            cls.AddInsertColumn("FISADRESNO", DbType.Int32, Master_.FISADRESNO);
            cls.AddInsertColumn("FISKESINFLAG", DbType.Int32, Master_.FISKESINFLAG);
            cls.AddInsertColumn("FISDEPOFLAG", DbType.Int32, Master_.FISDEPOFLAG);
            cls.AddInsertColumn("FISIADEFLAG", DbType.Int32, Master_.FISIADEFLAG);
            cls.AddInsertColumn("FISKDVDAHILFLAG", DbType.Int32, Master_.FISKDVDAHILFLAG);
            cls.AddInsertColumn("FISTEVKIFATFLAG", DbType.Int32, Master_.FISTEVKIFATFLAG);
            cls.AddInsertColumn("FISTEVKIFLAG", DbType.Int32, Master_.FISTEVKIFLAG);
            cls.AddInsertColumn("FISFATKONT", DbType.Int32, Master_.FISFATKONT);
            cls.AddInsertColumn("FISKAPFLAG", DbType.Int32, Master_.FISKAPFLAG);
            cls.AddInsertColumn("FISBASFLAG", DbType.Int32, Master_.FISBASFLAG);
            cls.AddInsertColumn("FISREZERVFLAG", DbType.Int32, Master_.FISREZERVFLAG);
            cls.AddInsertColumn("FISOZELFIS", DbType.Int32, Master_.FISOZELFIS);
            cls.AddInsertColumn("FISKARSILAFLAG", DbType.Int32, Master_.FISKARSILAFLAG);
            cls.AddInsertColumn("FISIPTALFLAG", DbType.Int32, Master_.FISIPTALFLAG);
            cls.AddInsertColumn("FISKAYONC", DbType.Int32, Master_.FISKAYONC);
            cls.AddInsertColumn("FISIRSREFNO", DbType.Int32, Master_.FISIRSREFNO);
            cls.AddInsertColumn("FISIADE", DbType.Int32, Master_.FISIADE);
            cls.AddInsertColumn("FISKAYNAK", DbType.Int32, Master_.FISKAYNAK);
            cls.AddInsertColumn("FISIRSFLAG", DbType.Int32, Master_.FISIRSFLAG);
            cls.AddInsertColumn("STKFISREFNO", DbType.Int32, Master_.STKFISREFNO);
            cls.AddInsertColumn("SIPFISREFNO", DbType.Int32, Master_.SIPFISREFNO);
            cls.AddInsertColumn("MUHFISREFNO", DbType.Int32, Master_.MUHFISREFNO);
            cls.AddInsertColumn("FISGCFLAG", DbType.Int32, Master_.FISGCFLAG);
            cls.AddInsertColumn("FISAKFLAG", DbType.Int32, Master_.FISAKFLAG);
            cls.AddInsertColumn("FISDEPO", DbType.Int32, Master_.FISDEPO);
            // The amount and rate fields follow, all sent as DbType.Double straight from Master_.
            // Nothing is summed or checked against the detail lines here; the header totals are
            // stored exactly as the caller computed them.
            cls.AddInsertColumn("FISTOPBTUT", DbType.Double, Master_.FISTOPBTUT);
            cls.AddInsertColumn("FISTOPISK", DbType.Double, Master_.FISTOPISK);
            cls.AddInsertColumn("FISTOPNTUT", DbType.Double, Master_.FISTOPNTUT);
            cls.AddInsertColumn("FISTOPKDV", DbType.Double, Master_.FISTOPKDV);
            cls.AddInsertColumn("FISTOPKTUT", DbType.Double, Master_.FISTOPKTUT);
            cls.AddInsertColumn("FISTOPOTUT", DbType.Double, Master_.FISTOPOTUT);
            cls.AddInsertColumn("FISTEVTUTAR", DbType.Double, Master_.FISTEVTUTAR);
            cls.AddInsertColumn("FISTEVORAN", DbType.Double, Master_.FISTEVORAN);
            cls.AddInsertColumn("FISTOPOTV", DbType.Double, Master_.FISTOPOTV);
            cls.AddInsertColumn("FISGENTOPLAM", DbType.Double, Master_.FISGENTOPLAM);
            cls.AddInsertColumn("FISBRUTTOPLAM", DbType.Double, Master_.FISBRUTTOPLAM);
            cls.AddInsertColumn("FISKDVTUTARI", DbType.Double, Master_.FISKDVTUTARI);
            cls.AddInsertColumn("FISKDVALTIINDTOP", DbType.Double, Master_.FISKDVALTIINDTOP);
            cls.AddInsertColumn("FISDOVKUR", DbType.Double, Master_.FISDOVKUR);
            cls.AddInsertColumn("FISGENDOVTOP", DbType.Double, Master_.FISGENDOVTOP);
            cls.AddInsertColumn("FISKDVMATRAHI", DbType.Double, Master_.FISKDVMATRAHI);
            cls.AddInsertColumn("FISKALINDTTOP", DbType.Double, Master_.FISKALINDTTOP);
            cls.AddInsertColumn("FISGENINDTOP", DbType.Double, Master_.FISGENINDTOP);
            cls.AddInsertColumn("FISARATOPLAM", DbType.Double, Master_.FISARATOPLAM);
            cls.AddInsertColumn("FISGENMASTOP", DbType.Double, Master_.FISGENMASTOP);
            cls.AddInsertColumn("FISKDVALTIEKTOP", DbType.Double, Master_.FISKDVALTIEKTOP);
            cls.AddInsertColumn("FISDOVTOP", DbType.Double, Master_.FISDOVTOP);
            cls.AddInsertColumn("FISKDVORANI", DbType.Double, Master_.FISKDVORANI);
            cls.AddInsertColumn("FISMALTOP", DbType.Double, Master_.FISMALTOP);
            cls.AddInsertColumn("FISKALINDYTOP", DbType.Double, Master_.FISKALINDYTOP);
            cls.AddInsertColumn("FISSATINDTOP", DbType.Double, Master_.FISSATINDTOP);
            cls.AddInsertColumn("FISSATMASTOP", DbType.Double, Master_.FISSATMASTOP);
            // FISTAR, FISFATTAR, FISDOVTAR and FISVADETAR are sent as yyyy-MM-dd text, so only the
            // date part is passed and any time of day held on Master_ is dropped. Their DbType is
            // still DateTime, so the text is what the column receives for conversion.
            cls.AddInsertColumn("FISTAR", DbType.DateTime, Master_.FISTAR.ToString("yyyy-MM-dd"));
            // FISIRSTAR and the other date columns without a format pass the property itself, so
            // any time of day it holds is kept, unlike the four formatted ones.
            cls.AddInsertColumn("FISIRSTAR", DbType.DateTime, Master_.FISIRSTAR);
            cls.AddInsertColumn("FISFATTAR", DbType.DateTime, Master_.FISFATTAR.ToString("yyyy-MM-dd"));
            cls.AddInsertColumn("FISTERMINTAR", DbType.DateTime, Master_.FISTERMINTAR);
            cls.AddInsertColumn("FISGECERTAR", DbType.DateTime, Master_.FISGECERTAR);
            cls.AddInsertColumn("FISKESINTAR", DbType.DateTime, Master_.FISKESINTAR);
            cls.AddInsertColumn("FISKONTTAR", DbType.DateTime, Master_.FISKONTTAR);
            cls.AddInsertColumn("FISONAYTAR", DbType.DateTime, Master_.FISONAYTAR);
            cls.AddInsertColumn("FISTRNTAR", DbType.DateTime, Master_.FISTRNTAR);
            cls.AddInsertColumn("OLUSTURMATARIHI", DbType.DateTime, Master_.OLUSTURMATARIHI);
            cls.AddInsertColumn("SONGUNCELENMETARIHI", DbType.DateTime, Master_.SONGUNCELENMETARIHI);
            cls.AddInsertColumn("FISDOVTAR", DbType.DateTime, Master_.FISDOVTAR.ToString("yyyy-MM-dd"));
            cls.AddInsertColumn("FISTESLIMTAR", DbType.DateTime, Master_.FISTESLIMTAR);
            cls.AddInsertColumn("FISVADETAR", DbType.DateTime, Master_.FISVADETAR.ToString("yyyy-MM-dd"));
            cls.AddInsertColumn("FISFATURATAR", DbType.DateTime, Master_.FISFATURATAR);
            cls.AddInsertColumn("FISHAZTAR", DbType.DateTime, Master_.FISHAZTAR);
            cls.AddInsertColumn("FISKDVVADETAR", DbType.DateTime, Master_.FISKDVVADETAR);
            // The four boolean flags are passed as DbType.Boolean directly from Master_.
            cls.AddInsertColumn("ENTEGRASYONDONE", DbType.Boolean, Master_.ENTEGRASYONDONE);
            cls.AddInsertColumn("ENTEGRASYON", DbType.Boolean, Master_.ENTEGRASYON);
            cls.AddInsertColumn("ENTEGRASTONTRIGGER", DbType.Boolean, Master_.ENTEGRASTONTRIGGER);
            cls.AddInsertColumn("FISEFATFLAG", DbType.Boolean, Master_.FISEFATFLAG);
            // The text fields follow, each copied as it stands on Master_ with no trimming or
            // length check in this method. FISEVRAKNO2 is the only one with a fallback.
            cls.AddInsertColumn("FISANADEPO", DbType.String, Master_.FISANADEPO);
            cls.AddInsertColumn("FISKARDEPO", DbType.String, Master_.FISKARDEPO);
            cls.AddInsertColumn("FISOZKOD1", DbType.String, Master_.FISOZKOD1);
            cls.AddInsertColumn("FISOZKOD2", DbType.String, Master_.FISOZKOD2);
            cls.AddInsertColumn("FISOZKOD3", DbType.String, Master_.FISOZKOD3);
            cls.AddInsertColumn("FISACIKLAMA1", DbType.String, Master_.FISACIKLAMA1);
            cls.AddInsertColumn("FISDIPNOT29", DbType.String, Master_.FISDIPNOT29);
            cls.AddInsertColumn("FISDIPNOT30", DbType.String, Master_.FISDIPNOT30);
            cls.AddInsertColumn("FISDIPNOT31", DbType.String, Master_.FISDIPNOT31);
            cls.AddInsertColumn("FISDIPNOT32", DbType.String, Master_.FISDIPNOT32);
            cls.AddInsertColumn("FISDIPNOT33", DbType.String, Master_.FISDIPNOT33);
            cls.AddInsertColumn("FISDIPNOT23", DbType.String, Master_.FISDIPNOT23);
            cls.AddInsertColumn("FISDIPNOT24", DbType.String, Master_.FISDIPNOT24);
            cls.AddInsertColumn("FISDIPNOT25", DbType.String, Master_.FISDIPNOT25);
            cls.AddInsertColumn("FISDIPNOT26", DbType.String, Master_.FISDIPNOT26);
            cls.AddInsertColumn("FISDIPNOT27", DbType.String, Master_.FISDIPNOT27);
            cls.AddInsertColumn("FISDIPNOT28", DbType.String, Master_.FISDIPNOT28);
            cls.AddInsertColumn("FISDIPNOT17", DbType.String, Master_.FISDIPNOT17);
            cls.AddInsertColumn("FISDIPNOT18", DbType.String, Master_.FISDIPNOT18);
            cls.AddInsertColumn("FISDIPNOT19", DbType.String, Master_.FISDIPNOT19);
            cls.AddInsertColumn("FISDIPNOT20", DbType.String, Master_.FISDIPNOT20);
            cls.AddInsertColumn("FISDIPNOT21", DbType.String, Master_.FISDIPNOT21);
            cls.AddInsertColumn("FISDIPNOT22", DbType.String, Master_.FISDIPNOT22);
            cls.AddInsertColumn("FISDIPNOT11", DbType.String, Master_.FISDIPNOT11);
            cls.AddInsertColumn("FISDIPNOT12", DbType.String, Master_.FISDIPNOT12);
            cls.AddInsertColumn("FISDIPNOT13", DbType.String, Master_.FISDIPNOT13);
            cls.AddInsertColumn("FISDIPNOT14", DbType.String, Master_.FISDIPNOT14);
            cls.AddInsertColumn("FISDIPNOT15", DbType.String, Master_.FISDIPNOT15);
            cls.AddInsertColumn("FISDIPNOT16", DbType.String, Master_.FISDIPNOT16);
            cls.AddInsertColumn("FISDIPNOT5", DbType.String, Master_.FISDIPNOT5);
            cls.AddInsertColumn("FISDIPNOT6", DbType.String, Master_.FISDIPNOT6);
            cls.AddInsertColumn("FISDIPNOT7", DbType.String, Master_.FISDIPNOT7);
            cls.AddInsertColumn("FISDIPNOT8", DbType.String, Master_.FISDIPNOT8);
            cls.AddInsertColumn("FISDIPNOT9", DbType.String, Master_.FISDIPNOT9);
            cls.AddInsertColumn("FISDIPNOT10", DbType.String, Master_.FISDIPNOT10);
            cls.AddInsertColumn("OLUSTURANKULLANICI", DbType.String, Master_.OLUSTURANKULLANICI);
            cls.AddInsertColumn("SONGUNCELENKULLANICI", DbType.String, Master_.SONGUNCELENKULLANICI);
            cls.AddInsertColumn("FISDIPNOT1", DbType.String, Master_.FISDIPNOT1);
            cls.AddInsertColumn("FISDIPNOT2", DbType.String, Master_.FISDIPNOT2);
            cls.AddInsertColumn("FISDIPNOT3", DbType.String, Master_.FISDIPNOT3);
            cls.AddInsertColumn("FISDIPNOT4", DbType.String, Master_.FISDIPNOT4);
            cls.AddInsertColumn("FISDOVKOD", DbType.String, Master_.FISDOVKOD);
            cls.AddInsertColumn("FISDOVTUR", DbType.String, Master_.FISDOVTUR);
            cls.AddInsertColumn("FISULKE", DbType.String, Master_.FISULKE);
            cls.AddInsertColumn("FISILCE", DbType.String, Master_.FISILCE);
            cls.AddInsertColumn("FISVERHESNO", DbType.String, Master_.FISVERHESNO);
            cls.AddInsertColumn("FISTCKIMLIKNO", DbType.String, Master_.FISTCKIMLIKNO);
            cls.AddInsertColumn("FISHAZKOD", DbType.String, Master_.FISHAZKOD);
            cls.AddInsertColumn("FISHAZNOT", DbType.String, Master_.FISHAZNOT);
            cls.AddInsertColumn("FISKONTNOT", DbType.String, Master_.FISKONTNOT);
            cls.AddInsertColumn("FISKONTKOD", DbType.String, Master_.FISKONTKOD);
            cls.AddInsertColumn("FISONAYKOD", DbType.String, Master_.FISONAYKOD);
            cls.AddInsertColumn("FISONAYNOT", DbType.String, Master_.FISONAYNOT);
            cls.AddInsertColumn("FISISYKOD", DbType.String, Master_.FISISYKOD);
            cls.AddInsertColumn("FISIL", DbType.String, Master_.FISIL);
            cls.AddInsertColumn("FISVERDAIRE", DbType.String, Master_.FISVERDAIRE);
            cls.AddInsertColumn("FISSAAT", DbType.String, Master_.FISSAAT);
            cls.AddInsertColumn("FISIRSNO", DbType.String, Master_.FISIRSNO);
            cls.AddInsertColumn("FISFATURANO", DbType.String, Master_.FISFATURANO);
            cls.AddInsertColumn("FISADRES1", DbType.String, Master_.FISADRES1);
            cls.AddInsertColumn("FISADRES2", DbType.String, Master_.FISADRES2);
            cls.AddInsertColumn("FISADRES3", DbType.String, Master_.FISADRES3);
            cls.AddInsertColumn("FISSATKOD", DbType.String, Master_.FISSATKOD);
            cls.AddInsertColumn("FISPOSTAKOD", DbType.String, Master_.FISPOSTAKOD);
            cls.AddInsertColumn("FISMASMER", DbType.String, Master_.FISMASMER);
            cls.AddInsertColumn("FISEVRAKNO3", DbType.String, Master_.FISEVRAKNO3);
            cls.AddInsertColumn("FISGECERSAAT", DbType.String, Master_.FISGECERSAAT);
            cls.AddInsertColumn("FISODEMEKOD", DbType.String, Master_.FISODEMEKOD);
            cls.AddInsertColumn("FISKESINSAAT", DbType.String, Master_.FISKESINSAAT);
            cls.AddInsertColumn("FISCARKOD", DbType.String, Master_.FISCARKOD);
            cls.AddInsertColumn("FISCARUNVAN", DbType.String, Master_.FISCARUNVAN);
            cls.AddInsertColumn("FISACIKLAMA2", DbType.String, Master_.FISACIKLAMA2);
            cls.AddInsertColumn("FISACIKLAMA3", DbType.String, Master_.FISACIKLAMA3);
            cls.AddInsertColumn("FISTERMINSAAT", DbType.String, Master_.FISTERMINSAAT);
            cls.AddInsertColumn("FISPARTIKOD", DbType.String, Master_.FISPARTIKOD);
            cls.AddInsertColumn("FISEVRAKNO1", DbType.String, Master_.FISEVRAKNO1);
            // When FISEVRAKNO2 is null or empty, the column takes FISEVRAKNO1 instead. For
            // example, FISEVRAKNO1 "A-7" with FISEVRAKNO2 "" stores "A-7" in both columns. A
            // whitespace-only FISEVRAKNO2 counts as set and is kept.
            cls.AddInsertColumn("FISEVRAKNO2", DbType.String, string.IsNullOrEmpty(Master_.FISEVRAKNO2) ? Master_.FISEVRAKNO1 : Master_.FISEVRAKNO2);
            // The same fallback is written back into Master_. The TEVRAKNO2 of each totals row,
            // written later from Master_, then matches the master column. The caller also sees the
            // filled value after the call returns.
            if (string.IsNullOrEmpty(Master_.FISEVRAKNO2))
                Master_.FISEVRAKNO2 = Master_.FISEVRAKNO1;

            // Builds a table target for RF_FISMASTER from the finished column set. It is disposed
            // right after the insert, while the column set is still in scope.
            using (DBObject obj = new DBObject(DBOBJECT_TYPE.TABLE, "RF_FISMASTER", cls))
            {
                // Names MASTERSATIRID as the value the insert must hand back. Without it there
                // would be no key for the detail rows, the totals query or the procedure.
                obj.InsertedReturnValue = "MASTERSATIRID";
                // The value returned by Helper.Insert is unboxed with an (int) cast. In C# that
                // succeeds only when the object is a boxed int; a boxed long or decimal throws
                // InvalidCastException. The true argument is passed only here; the detail and
                // totals inserts use the call without it.
                p_ID_MASTERSATIRID = (int)Helper.Insert(Cnn_, obj, true);
            }
        }

        //detail
        if (Master_.ListTransferDetail != null && Master_.ListTransferDetail.Count > 0)
        {
            // This loop is skipped when the list is null or empty. In that case no RF_FISHAREKET
            // rows exist for this master, and the totals query below finds nothing. Otherwise the
            // lines are inserted in list order, with one insert per line.
            foreach (TransferDetail transferDetail in Master_.ListTransferDetail)
            {
                // Each line gets its own column set, disposed when that line's insert is done, so
                // no column from one line carries over into the next.
                using (ColumnCollection cls_ = new ColumnCollection())
                {
                    // HARROWID is a new GUID per line, made here and never read from the
                    // TransferDetail.
                    cls_.AddInsertColumn("HARROWID", DbType.String, Guid.NewGuid().ToString());
                    // Ties each line to the master row just inserted. This is the column the
                    // totals query filters on, so a line written with any other value would be
                    // left out of the totals.
                    cls_.AddInsertColumn("MASTERSATIRID", DbType.Int32, p_ID_MASTERSATIRID);
                    // The rest of the columns copy TransferDetail properties of the same name:
                    // integers first, then dates and doubles mixed, then strings. Only three of
                    // the strings fall back to master values.
                    cls_.AddInsertColumn("HARREFNO", DbType.Int32, transferDetail.HARREFNO);
                    cls_.AddInsertColumn("HARTIPI", DbType.Int32, transferDetail.HARTIPI);
                    cls_.AddInsertColumn("HARGCFLAG", DbType.Int32, transferDetail.HARGCFLAG);
                    cls_.AddInsertColumn("HARAKFLAG", DbType.Int32, transferDetail.HARAKFLAG);
                    cls_.AddInsertColumn("HARRB5", DbType.Int32, transferDetail.HARRB5);
                    cls_.AddInsertColumn("HARSIRANO", DbType.Int32, transferDetail.HARSIRANO);
                    cls_.AddInsertColumn("HARREZERVFLAG", DbType.Int32, transferDetail.HARREZERVFLAG);
                    cls_.AddInsertColumn("HARKARSILAFLAG", DbType.Int32, transferDetail.HARKARSILAFLAG);
                    cls_.AddInsertColumn("HARTESFLAG", DbType.Int32, transferDetail.HARTESFLAG);
                    cls_.AddInsertColumn("HARKODTIP", DbType.Int32, transferDetail.HARKODTIP);
                    cls_.AddInsertColumn("HARREFNO2", DbType.Int32, transferDetail.HARREFNO2);
                    cls_.AddInsertColumn("HARRB1", DbType.Int32, transferDetail.HARRB1);
                    cls_.AddInsertColumn("HARRB2", DbType.Int32, transferDetail.HARRB2);
                    cls_.AddInsertColumn("HARRB3", DbType.Int32, transferDetail.HARRB3);
                    cls_.AddInsertColumn("HARRB4", DbType.Int32, transferDetail.HARRB4);
                    cls_.AddInsertColumn("HARDEPO", DbType.Int32, transferDetail.HARDEPO);
                    cls_.AddInsertColumn("HARIPTALFLAG", DbType.Int32, transferDetail.HARIPTALFLAG);
                    cls_.AddInsertColumn("HARKAYONC", DbType.Int32, transferDetail.HARKAYONC);
                    cls_.AddInsertColumn("HARKAYNAK", DbType.Int32, transferDetail.HARKAYNAK);
                    cls_.AddInsertColumn("HAROZELFIS", DbType.Int32, transferDetail.HAROZELFIS);
                    cls_.AddInsertColumn("HARIADE", DbType.Int32, transferDetail.HARIADE);
                    // HARVADETAR and HARTAR are sent as yyyy-MM-dd text, keeping only the date.
                    // HARTERMINTAR and HARTESSONTAR pass the property as is, time included.
                    cls_.AddInsertColumn("HARVADETAR", DbType.DateTime, transferDetail.HARVADETAR.ToString("yyyy-MM-dd"));
                    cls_.AddInsertColumn("HARTERMINTAR", DbType.DateTime, transferDetail.HARTERMINTAR);
                    cls_.AddInsertColumn("HARTESSONTAR", DbType.DateTime, transferDetail.HARTESSONTAR);
                    cls_.AddInsertColumn("HARDOVKUR", DbType.Double, transferDetail.HARDOVKUR);
                    cls_.AddInsertColumn("HARTAR", DbType.DateTime, transferDetail.HARTAR.ToString("yyyy-MM-dd"));
                    cls_.AddInsertColumn("HARMIKTAR", DbType.Double, transferDetail.HARMIKTAR);
                    cls_.AddInsertColumn("HARMIKTAR2", DbType.Double, transferDetail.HARMIKTAR2);
                    cls_.AddInsertColumn("HARMIKTAR3", DbType.Double, transferDetail.HARMIKTAR3);
                    cls_.AddInsertColumn("HARMIKTAR4", DbType.Double, transferDetail.HARMIKTAR4);
                    cls_.AddInsertColumn("HARMIKTAR5", DbType.Double, transferDetail.HARMIKTAR5);
                    cls_.AddInsertColumn("HARFIYAT", DbType.Double, transferDetail.HARFIYAT);
                    cls_.AddInsertColumn("HAROTVMATRAH", DbType.Double, transferDetail.HAROTVMATRAH);
                    cls_.AddInsertColumn("HAROTVTUTAR", DbType.Double, transferDetail.HAROTVTUTAR);
                    cls_.AddInsertColumn("HAREBTAGR", DbType.Double, transferDetail.HAREBTAGR);
                    cls_.AddInsertColumn("HARKALMIKTAR", DbType.Double, transferDetail.HARKALMIKTAR);
                    cls_.AddInsertColumn("HARKALMIKTAR2", DbType.Double, transferDetail.HARKALMIKTAR2);
                    cls_.AddInsertColumn("HARKALMIKTAR3", DbType.Double, transferDetail.HARKALMIKTAR3);
                    cls_.AddInsertColumn("HARKALMIKTAR4", DbType.Double, transferDetail.HARKALMIKTAR4);
                    cls_.AddInsertColumn("HARKALMIKTAR5", DbType.Double, transferDetail.HARKALMIKTAR5);
                    cls_.AddInsertColumn("HARTESMIKTAR4", DbType.Double, transferDetail.HARTESMIKTAR4);
                    cls_.AddInsertColumn("HARTESMIKTAR5", DbType.Double, transferDetail.HARTESMIKTAR5);
                    cls_.AddInsertColumn("HAREBTHCM", DbType.Double, transferDetail.HAREBTHCM);
                    cls_.AddInsertColumn("HAREBTBOY", DbType.Double, transferDetail.HAREBTBOY);
                    cls_.AddInsertColumn("HAREBTEN", DbType.Double, transferDetail.HAREBTEN);
                    cls_.AddInsertColumn("HAREBTYUK", DbType.Double, transferDetail.HAREBTYUK);
                    cls_.AddInsertColumn("HARTESMIKTAR", DbType.Double, transferDetail.HARTESMIKTAR);
                    cls_.AddInsertColumn("HARDOVFIYAT", DbType.Double, transferDetail.HARDOVFIYAT);
                    cls_.AddInsertColumn("HARMUHYANIND", DbType.Double, transferDetail.HARMUHYANIND);
                    cls_.AddInsertColumn("HARTESMIKTAR2", DbType.Double, transferDetail.HARTESMIKTAR2);
                    cls_.AddInsertColumn("HARTESMIKTAR3", DbType.Double, transferDetail.HARTESMIKTAR3);
                    cls_.AddInsertColumn("HARMUHYANMAS", DbType.Double, transferDetail.HARMUHYANMAS);
                    cls_.AddInsertColumn("HARNETTUTAR", DbType.Double, transferDetail.HARNETTUTAR);
                    cls_.AddInsertColumn("HARNETFIYAT", DbType.Double, transferDetail.HARNETFIYAT);
                    cls_.AddInsertColumn("HARMALIYET", DbType.Double, transferDetail.HARMALIYET);
                    cls_.AddInsertColumn("HAROTVORAN", DbType.Double, transferDetail.HAROTVORAN);
                    cls_.AddInsertColumn("HAROTVFIYAT", DbType.Double, transferDetail.HAROTVFIYAT);
                    cls_.AddInsertColumn("HARTOPOTV", DbType.Double, transferDetail.HARTOPOTV);
                    cls_.AddInsertColumn("HARDIGERIND", DbType.Double, transferDetail.HARDIGERIND);
                    cls_.AddInsertColumn("HARTOPLAMIND", DbType.Double, transferDetail.HARTOPLAMIND);
                    cls_.AddInsertColumn("HARKDVMATRAH", DbType.Double, transferDetail.HARKDVMATRAH);
                    // HARKDVTUTAR and HARKDVMATRAH, as stored here, are what the totals query sums
                    // per HARKDVYUZ group. Changing how they are written changes the TTUTAR and
                    // TMATRAH of every RF_FISTOPLAM row.
                    cls_.AddInsertColumn("HARKDVTUTAR", DbType.Double, transferDetail.HARKDVTUTAR);
                    cls_.AddInsertColumn("HARTOPLAMTUT", DbType.Double, transferDetail.HARTOPLAMTUT);
                    cls_.AddInsertColumn("HARTOPLAMMAS", DbType.Double, transferDetail.HARTOPLAMMAS);
                    cls_.AddInsertColumn("HARISKYTUT5", DbType.Double, transferDetail.HARISKYTUT5);
                    cls_.AddInsertColumn("HARISKGTUT1", DbType.Double, transferDetail.HARISKGTUT1);
                    cls_.AddInsertColumn("HARISKGTUT2", DbType.Double, transferDetail.HARISKGTUT2);
                    cls_.AddInsertColumn("HARISKGTUT3", DbType.Double, transferDetail.HARISKGTUT3);
                    cls_.AddInsertColumn("HARISKGTUT4", DbType.Double, transferDetail.HARISKGTUT4);
                    cls_.AddInsertColumn("HARISKGTUT5", DbType.Double, transferDetail.HARISKGTUT5);
                    cls_.AddInsertColumn("HARISKYUZ4", DbType.Double, transferDetail.HARISKYUZ4);
                    cls_.AddInsertColumn("HARISKYUZ5", DbType.Double, transferDetail.HARISKYUZ5);
                    cls_.AddInsertColumn("HARISKYTUT1", DbType.Double, transferDetail.HARISKYTUT1);
                    cls_.AddInsertColumn("HARISKYTUT2", DbType.Double, transferDetail.HARISKYTUT2);
                    cls_.AddInsertColumn("HARISKYTUT3", DbType.Double, transferDetail.HARISKYTUT3);
                    cls_.AddInsertColumn("HARISKYTUT4", DbType.Double, transferDetail.HARISKYTUT4);
                    cls_.AddInsertColumn("HARTUTAR", DbType.Double, transferDetail.HARTUTAR);
                    // HARDOVTUTAR is not summed by the query. The totals step adds it up from the
                    // in-memory list instead, so the value on the TransferDetail object matters
                    // there, not the stored one.
                    cls_.AddInsertColumn("HARDOVTUTAR", DbType.Double, transferDetail.HARDOVTUTAR);
                    // HARKDVYUZ is the grouping key of the totals step. Each distinct stored value
                    // yields one RF_FISTOPLAM row, and the same value picks which in-memory lines
                    // count toward that row's TDOVTUTAR.
                    cls_.AddInsertColumn("HARKDVYUZ", DbType.Double, transferDetail.HARKDVYUZ);
                    cls_.AddInsertColumn("HARISKYUZ1", DbType.Double, transferDetail.HARISKYUZ1);
                    cls_.AddInsertColumn("HARISKYUZ2", DbType.Double, transferDetail.HARISKYUZ2);
                    cls_.AddInsertColumn("HARISKYUZ3", DbType.Double, transferDetail.HARISKYUZ3);
                    // Falls back to the master's FISCARKOD when the line's code is null or empty.
                    // A line with HARCARKOD "" therefore gets the header's code, while a
                    // whitespace-only code counts as set and is kept.
                    cls_.AddInsertColumn("HARCARKOD", DbType.String, string.IsNullOrEmpty(transferDetail.HARCARKOD) ? Master_.FISCARKOD : transferDetail.HARCARKOD);
                    // Falls back to FISEVRAKNO1, not to FISEVRAKNO2, when the line's document
                    // number is null or empty. The line then carries the same number the result
                    // returns as DocumentNo.
                    cls_.AddInsertColumn("HAREVRAKNO", DbType.String, string.IsNullOrEmpty(transferDetail.HAREVRAKNO) ? Master_.FISEVRAKNO1 : transferDetail.HAREVRAKNO);
                    cls_.AddInsertColumn("HARSTKKOD", DbType.String, transferDetail.HARSTKKOD);
                    cls_.AddInsertColumn("HARANADEPO", DbType.String, transferDetail.HARANADEPO);
                    cls_.AddInsertColumn("HARKARDEPO", DbType.String, transferDetail.HARKARDEPO);
                    cls_.AddInsertColumn("HARSTKCINS", DbType.String, transferDetail.HARSTKCINS);
                    cls_.AddInsertColumn("HARSERINO2", DbType.String, transferDetail.HARSERINO2);
                    // Falls back to the master's FISSATKOD under the same null-or-empty rule as
                    // the two fallbacks above.
                    cls_.AddInsertColumn("HARSATKOD", DbType.String, string.IsNullOrEmpty(transferDetail.HARSATKOD) ? Master_.FISSATKOD : transferDetail.HARSATKOD);
                    cls_.AddInsertColumn("HARODEMEKOD", DbType.String, transferDetail.HARODEMEKOD);
                    cls_.AddInsertColumn("HARTAKIPNO", DbType.String, transferDetail.HARTAKIPNO);
                    cls_.AddInsertColumn("HARMUHKOD", DbType.String, transferDetail.HARMUHKOD);
                    cls_.AddInsertColumn("HARACIKLAMA1", DbType.String, transferDetail.HARACIKLAMA1);
                    cls_.AddInsertColumn("HARACIKLAMA2", DbType.String, transferDetail.HARACIKLAMA2);
                    cls_.AddInsertColumn("HARACIKLAMA3", DbType.String, transferDetail.HARACIKLAMA3);
                    cls_.AddInsertColumn("HARPARTINO", DbType.String, transferDetail.HARPARTINO);
                    cls_.AddInsertColumn("HARMASMER", DbType.String, transferDetail.HARMASMER);
                    cls_.AddInsertColumn("HARSERINO1", DbType.String, transferDetail.HARSERINO1);
                    cls_.AddInsertColumn("HARBENZERKOD", DbType.String, transferDetail.HARBENZERKOD);
                    cls_.AddInsertColumn("HAROZDESKOD", DbType.String, transferDetail.HAROZDESKOD);
                    cls_.AddInsertColumn("HARDOVKOD", DbType.String, transferDetail.HARDOVKOD);
                    cls_.AddInsertColumn("HARDOVTUR", DbType.String, transferDetail.HARDOVTUR);
                    cls_.AddInsertColumn("HAROZKOD", DbType.String, transferDetail.HAROZKOD);
                    cls_.AddInsertColumn("HARACIKLAMA", DbType.String, transferDetail.HARACIKLAMA);
                    cls_.AddInsertColumn("HARSTKBRM", DbType.String, transferDetail.HARSTKBRM);
                    cls_.AddInsertColumn("HARKOD", DbType.String, transferDetail.HARKOD);
                    cls_.AddInsertColumn("HARCINS", DbType.String, transferDetail.HARCINS);
                    cls_.AddInsertColumn("HARDEPOKOD", DbType.String, transferDetail.HARDEPOKOD);
                    cls_.AddInsertColumn("HARBARKOD", DbType.String, transferDetail.HARBARKOD);
                    cls_.AddInsertColumn("HARBRM", DbType.String, transferDetail.HARBRM);
                    cls_.AddInsertColumn("HARFIYTIP", DbType.String, transferDetail.HARFIYTIP);

                    // Targets RF_FISHAREKET with this line's column set.
                    using (DBObject obj = new DBObject(DBOBJECT_TYPE.TABLE, "RF_FISHAREKET", cls_))
                    {
                        // Written without the return flag, and the result is not read, so the key
                        // of each detail row is never captured by this method.
                        Helper.Insert(Cnn_, obj);
                    }
                }
            }
        }

        //eTotal
        string sql = string.Concat("SELECT HARKDVYUZ,COALESCE(SUM(COALESCE(HARKDVTUTAR,0)),0) AS HARKDVTUTAR,COALESCE(SUM(COALESCE(HARKDVMATRAH,0)),0) AS HARKDVMATRAH FROM RF_FISHAREKET WITH(NOLOCK) WHERE MASTERSATIRID=", p_ID_MASTERSATIRID, " GROUP BY HARKDVYUZ");
        // TKONU numbering starts at 101 and goes up by one after each totals row is inserted, so
        // three distinct rates give 101, 102 and 103. The query has no ORDER BY, so which rate
        // gets which number follows the order in which the rows come back.
        int konu = 101;
        // Sums HARKDVTUTAR and HARKDVMATRAH per HARKDVYUZ, only for this master's lines; a null
        // amount counts as 0. For example, two lines at 18 with HARKDVTUTAR 18 and 36 and
        // HARKDVMATRAH 100 and 200 give one row of 18, 54, 300. WITH(NOLOCK) is the SQL Server
        // hint to read without shared locks. The key is an int concatenated into the text. The
        // Select result is cast to DataTable, and a null result stays null under that cast.
        using (DataTable dt = (DataTable)Helper.Select(Cnn_, sql))
        {
            // With no detail lines, the query returns no rows and no totals rows are written. The
            // null check also covers a Select that yields nothing, so the procedure call below
            // still runs in either case.
            if (dt != null && dt.Rows.Count > 0)
            {
                // Each grouped row becomes exactly one RF_FISTOPLAM row. Header fields are
                // repeated on every one, and only the heading, amounts, rate and TKONU differ.
                foreach (DataRow row in dt.Rows)
                {
                    // A fresh column set per totals row, disposed after that row's insert.
                    using (ColumnCollection cls = new ColumnCollection())
                    {
                        // The header fields come from Master_. TTAR uses FISTAR reduced to its
                        // date part, as in the master row. TREFNO, TIPTALFLAG and TKDVDAHILFLAG
                        // are fixed at 0 here, whatever flags Master_ holds.
                        cls.AddInsertColumn("MASTERSATIRID", DbType.Int32, p_ID_MASTERSATIRID);
                        cls.AddInsertColumn("TTAR", DbType.DateTime, Master_.FISTAR.ToString("yyyy-MM-dd"));
                        cls.AddInsertColumn("TREFNO", DbType.Int32, 0);
                        cls.AddInsertColumn("TTIPI", DbType.Int32, Master_.FISTIP);
                        cls.AddInsertColumn("TGCFLAG", DbType.Int32, Master_.FISGCFLAG);
                        cls.AddInsertColumn("TKAYONC", DbType.Int32, Master_.FISKAYONC);
                        cls.AddInsertColumn("TAKFLAG", DbType.Int32, Master_.FISAKFLAG);
                        cls.AddInsertColumn("TIPTALFLAG", DbType.Int32, 0);
                        cls.AddInsertColumn("TKAYNAK", DbType.Int32, Master_.FISKAYNAK);
                        cls.AddInsertColumn("TIADEFLAG", DbType.Int32, Master_.FISIADEFLAG);
                        cls.AddInsertColumn("TKDVDAHILFLAG", DbType.Int32, 0);
                        cls.AddInsertColumn("TCARKOD", DbType.String, Master_.FISCARKOD);
                        cls.AddInsertColumn("TEVRAKNO1", DbType.String, Master_.FISEVRAKNO1);
                        // Reads the value written back during the master step, so it equals
                        // FISEVRAKNO1 whenever the caller left FISEVRAKNO2 null or empty.
                        cls.AddInsertColumn("TEVRAKNO2", DbType.String, Master_.FISEVRAKNO2);
                        cls.AddInsertColumn("TEVRAKNO3", DbType.String, Master_.FISEVRAKNO3);
                        // The current counter value. It is increased only after this row's insert,
                        // so each row in the loop gets the next number.
                        cls.AddInsertColumn("TKONU", DbType.Int32, konu);

                        // Converts the group's rate to text with Convert.ToString, which formats
                        // numbers under the current culture.
                        string text = Convert.ToString(row["HARKDVYUZ"]);
                        // The heading wraps the rate text, so a rate of 18 gives KDV(%18).
                        cls.AddInsertColumn("TBASLIK", DbType.String, "KDV(%" + text + ")");

                        // The group's summed HARKDVTUTAR, 54 in the example above. The same local
                        // variable is reused for the next three amounts, so each assignment must
                        // stay right before its AddInsertColumn.
                        double value = Convert.ToDouble(row["HARKDVTUTAR"]);
                        cls.AddInsertColumn("TTUTAR", DbType.Double, value);

                        cls.AddInsertColumn("TONCELIK", DbType.Int32, 0);
                        cls.AddInsertColumn("TFORMUL", DbType.String, string.Empty);

                        // The group's summed HARKDVMATRAH, 300 in the example above.
                        value = Convert.ToDouble(row["HARKDVMATRAH"]);
                        cls.AddInsertColumn("TMATRAH", DbType.Double, value);

                        // TORAN is always 0 here; the rate itself goes to TKDVORAN.
                        cls.AddInsertColumn("TORAN", DbType.Double, 0);

                        // The rate is read again from the row, this time as a double, and stored
                        // as TKDVORAN, for example 18.
                        value = Convert.ToDouble(row["HARKDVYUZ"]);
                        cls.AddInsertColumn("TKDVORAN", DbType.Double, value);

                        // The currency code, currency type and TVADETAR come from Master_, so
                        // every totals row repeats the header's values. TVADETAR is reduced to the
                        // date part as in the master row.
                        cls.AddInsertColumn("TDOVKOD", DbType.String, Master_.FISDOVKOD);
                        cls.AddInsertColumn("TDOVTUR", DbType.String, Master_.FISDOVTUR);
                        cls.AddInsertColumn("TVADETAR", DbType.DateTime, Master_.FISVADETAR.ToString("yyyy-MM-dd"));
                        // TDOVTUTAR is the currency total of the detail lines at this row's rate.
                        // Example: lines of 50 at 10 and 30 at 20 give 50 and 30. It reads the
                        // in-memory list, so it relies on ListTransferDetail being non-null
                        // whenever the query returned rows.
                        value = Master_.ListTransferDetail.Where(x_ => x_.HARKDVYUZ == Convert.ToDouble(row["HARKDVYUZ"])).Sum(x_ => x_.HARDOVTUTAR);
                        cls.AddInsertColumn("TDOVTUTAR", DbType.Double, value);

                        // The counters, condition, description and card code are written as 0 or
                        // empty strings, and TROWID gets its own GUID per totals row.
                        cls.AddInsertColumn("TTAMSAYI1", DbType.Int32, 0);
                        cls.AddInsertColumn("TTAMSAYI2", DbType.Int32, 0);
                        cls.AddInsertColumn("TTAMSAYI3", DbType.Int32, 0);
                        cls.AddInsertColumn("TKOSUL", DbType.String, string.Empty);
                        cls.AddInsertColumn("TACIKLAMA1", DbType.String, string.Empty);
                        cls.AddInsertColumn("TSAYI1", DbType.Int32, 0);
                        cls.AddInsertColumn("TVADESAYI", DbType.Int32, 0);
                        cls.AddInsertColumn("TKARTKOD", DbType.String, string.Empty);
                        cls.AddInsertColumn("TROWID", DbType.String, Guid.NewGuid().ToString());

                        // Targets RF_FISTOPLAM with this row's columns.
                        using (DBObject obj = new DBObject(DBOBJECT_TYPE.TABLE, "RF_FISTOPLAM", cls))
                        {
                            // Inserted without the return flag. Its result is not read, so the
                            // totals rows' own keys are not captured.
                            Helper.Insert(Cnn_, obj);
                            // Runs only after the insert returns, so an exception from
                            // Helper.Insert leaves the counter where it was. Otherwise the next
                            // totals row gets the next TKONU.
                            konu += 1;
                        }
                    }
                }
            }
        }

        // Runs once per call, after the totals step, whether or not any detail or totals rows were
        // written.
        string sql_ = string.Empty;
        // The procedure receives the master key and the literal 1 as its two arguments. The key is
        // an int interpolated into the command text.
        sql_ = $"EXEC SP_RFCREATEDISPATCHORDER {p_ID_MASTERSATIRID},1";
        // Only ExecuteNonQuery is used, and its result is not read, so nothing the procedure
        // returns reaches the caller of this method.
        Helper.ExecuteNonQuery(Cnn_, sql_);

        // Writes the new key back, so the caller's TransferMaster now identifies the stored
        // RF_FISMASTER row.
        Master_.MASTERSATIRID = p_ID_MASTERSATIRID;

        // DocumentNo is FISEVRAKNO1 as the caller set it. It is never replaced by a fallback, so a
        // null FISEVRAKNO1 gives a null DocumentNo. MasterRowId is the same key written to Master_
        // above.
        ReturnETATransfer returnETATransfer = new ReturnETATransfer
        {
            DocumentNo = Convert.ToString(Master_.FISEVRAKNO1),
            MasterRowId = p_ID_MASTERSATIRID
        };
        // Returned only after every step has finished. An exception in any step leaves this method
        // before the result is built.
        return returnETATransfer;
    }
}
