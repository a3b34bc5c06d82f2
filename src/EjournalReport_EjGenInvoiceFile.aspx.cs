/*
 * Builds electronic-journal PDF files per shop, computer and day from stored receipt print lines,
 * records each outcome in historyofcreateejournal, and later zips the folders and streams them for
 * download. On a first request Page_Load opens conn and picks a date range: yesterday before
 * 11:00, today otherwise, or the range given in the reGen query string. It loads the shop,
 * computer, bill-count and history tables once, then walks each day and shop, compares order-side
 * bill counts with stored print counts, and renders matching days through genEJournalTable and
 * createEJournalPDF into the folder made by createFileFolder. All query helpers read the shared
 * conn field, so they depend on Page_Load having replaced it first. The download link's postback
 * runs linkDownload_Click, which zips either the folder createFileFolder left in session (for one
 * shop) or the whole EJournalFiles folder, then sends the archive through downloadFile.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using POSMySQL.POSControl;
using System.Web.Configuration;
using System.IO;
using ComponentAce.Compression.ZipForge;

using MySql.Data.MySqlClient;
using System.Text;
using ASP;
using System.Globalization;

using iTextSharp.text;
using iTextSharp.text.html.simpleparser;
using iTextSharp.text.pdf;



/// <summary>
/// Code-behind for the generation page; lbShowTb carries the run report and the result or error
/// text, and linkDownload is the postback trigger for the archive download.
/// </summary>
public class EjournalReport_EjGenInvoiceFile : System.Web.UI.Page
{
    protected Label lbShowTb;
    protected LinkButton linkDownload;
    protected HtmlForm form1;

    /// <summary>
    /// Helper through which every query and the final history script run.
    /// </summary>
    public CDBUtil db = new CDBUtil();
    /// <summary>
    /// Starts as an unopened connection object; Page_Load replaces it with db.EstablishConnection
    /// before any query helper is called, and the click handler never uses it.
    /// </summary>
    public MySqlConnection conn = new MySqlConnection();

    /// <summary>
    /// Hides Page.ApplicationInstance with a cast of the current HttpApplication to GlobalParam;
    /// the cast throws InvalidCastException if the application class is of another type.
    /// </summary>
    protected new GlobalParam ApplicationInstance
    {
        get { return (GlobalParam)(this.Context.ApplicationInstance); }
    }
    /// <summary>
    /// Same pattern for the profile, cast to DefaultProfile.
    /// </summary>
    protected System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)(this.Context.Profile); }
    }

    /// <summary>
    /// Does all generation on the first request only; a postback skips the body, so the click
    /// handler works from files already on disk and the folder path kept in session. Any exception
    /// in the run, including those rethrown by createFileFolder and createEJournalPDF, lands in the
    /// final catch, which replaces the label text with the message and stack trace.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // With no session values, language 2 and staff 1 are used; staffId is written into
            // CreateBy and UpdateBy of every history row the run writes.
            if (Session["LangID"] == null) Session["LangID"] = 2;

            if (Session["StaffID"] == null) Session["StaffID"] = 1;

            StringBuilder sbTb = new StringBuilder();
            StringBuilder sbSql = new StringBuilder();
            string where = "";
            string shopId = "-1";
            string resultText = "";

            // The ExchangeDirectory setting must end with a path separator, because EJournalFiles
            // is appended to it directly.
            string dirPath = WebConfigurationManager.AppSettings["ExchangeDirectory"].ToString()+"EJournalFiles\\";
            // The th-TH culture uses the Thai Buddhist calendar by default, so yearTH and the year
            // in extDate are the Gregorian year plus 543, and monthTH is the Thai month name.
            // These initial values are replaced for each day inside the loop.
            string monthTH = DateTime.Now.ToString("MMMM", new CultureInfo("th-TH"));
            string yearTH = DateTime.Now.ToString("yyyy", new CultureInfo("th-TH"));

            string EJFileName = "";
            // Gives "_YYYY_MM_DD_" with the Buddhist year, placed between the shop code and the
            // computer number in each file name.
            string extDate = DateTime.Now.ToString("_yyyy_MM_dd_", new CultureInfo("th-TH"));

            // set date when open page
            string genDate = DateTime.Now.ToString("yyyy-MM-dd", new CultureInfo("en-GB"));
            string toDate = DateTime.Now.ToString("yyyy-MM-dd", new CultureInfo("en-GB"));

            string transactionID = "";
            string computerID = "";

            int lang = Convert.ToInt32(Session["LangID"]);
            int staffId = Convert.ToInt32(Session["StaffID"]);

            // Current server hour, 0 to 23; it decides whether the default range is yesterday or
            // today.
            int nowHH = Convert.ToInt32(DateTime.Now.ToString("HH"), new CultureInfo("en-GB"));
            // Counts the failure branches taken across the whole run, once per computer of a
            // failing shop and day, plus shops with no computer rows; zero at the end means no
            // failure branch was reached.
            int countHistory = 0;
            // Generation gate from earlier history: set true when the shop has no earlier row or
            // its latest earlier row has GenStatus 1, false when that row has GenStatus 99; any
            // other status leaves the value from the previous iteration.
            bool isGenerateHistory = true;

            // Initial values only; both dates are parsed again after the query-string override and
            // then drive the day loop.
            DateTime fromDate = DateTime.Parse(genDate, new CultureInfo("en-GB"));
            DateTime toToDate = DateTime.Parse(toDate, new CultureInfo("en-GB"));

            DataTable dtShopData = new DataTable();
            DataTable dtShopComputerData = new DataTable();
            DataTable dtEJData = new DataTable();
            DataTable dtTransactionData = new DataTable();

            DataTable rs_comm_total_bill_trans = new DataTable();
            DataTable rs_comm_total_bill_eprint = new DataTable();

            DataTable rs_fulltax_total_bill_trans = new DataTable();
            DataTable rs_fulltax_total_bill_eprint = new DataTable();

            DataTable dtHistoryData = new DataTable();

            DataTable dtBillTransaction = new DataTable();

            // Rows of dtShopComputerData for the current shop, one per computer that sold in the
            // range.
            DataRow[] drShopData = null;

            DataRow[] drs_comm_total_bill_trans = null;
            DataRow[] drs_comm_total_bill_eprint = null;

            DataRow[] drs_fulltax_total_bill_trans = null;
            DataRow[] drs_fulltax_total_bill_eprint = null;

            DataRow[] drHistoryData = null;

            // Hidden on every request, including the postback that runs linkDownload_Click; only a
            // generation run that reaches the status block shows it again.
            linkDownload.Visible = false;

            // Only the first GET generates; the download postback passes through here doing
            // nothing but hiding the link.
            if (!Page.IsPostBack)
            {
                // From 00:00 to 10:59 the run targets the previous day, so at 09:00 both genDate
                // and toDate become yesterday; from 11:00 on both stay today.
                if (nowHH >= 0 && nowHH <= 10)
                {
                    // get data at generate before
                    genDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", new CultureInfo("en-GB"));
                    toDate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", new CultureInfo("en-GB"));
                }

                // In reGen mode, shopId and the range come from the query string, parsed day-first
                // under en-GB so a dd/MM/yyyy value reads correctly. Without both dates the page
                // returns before opening a connection, leaving the label empty and the link
                // hidden.
                if (Request.QueryString.Get("reGen") != null)
                {
                    if (Request.QueryString.Get("reGenDate") != null && Request.QueryString.Get("reGenToDate") != null)
                    {
                        // Reduces the shop list to comma-separated integers before it is placed
                        // into the IN(...) clauses of every helper.
                        shopId = cleanIdList(Request.QueryString.Get("shopId").ToString());
                        genDate = DateTime.Parse(Request.QueryString.Get("reGenDate"), new CultureInfo("en-GB")).ToString("yyyy-MM-dd", new CultureInfo("en-GB")); // gene date in table
                        toDate = DateTime.Parse(Request.QueryString.Get("reGenToDate"), new CultureInfo("en-GB")).ToString("yyyy-MM-dd", new CultureInfo("en-GB")); // gene date in table
                    }
                    else
                    {
                        return;
                    }
                }

                // Has to come before any helper query, since every helper reads conn.
                conn = db.EstablishConnection();

                // The range's bills become two parallel comma lists, entry k of transactionID
                // pairing with entry k of computerID: rows (101,1) and (102,2) give "101,102" and
                // "1,2". With no rows both stay empty, and getTotalBillEPrintReceipt then adds no
                // ID filter.
                dtBillTransaction = getBillTransaction(shopId, genDate, toDate);

                for (int i = 0; i < dtBillTransaction.Rows.Count; i++)
                {
                    // A comma goes only before the second and later items, so neither list has a
                    // leading separator.
                    if (i != 0) { transactionID += ","; computerID += ","; }
                    transactionID += dtBillTransaction.Rows[i]["TransactionID"].ToString();
                    computerID += dtBillTransaction.Rows[i]["ComputerID"].ToString();
                }

                // Distinct shops with orders in the range, with the product-level code and name
                // used for file and folder names.
                dtShopData = getShopData(shopId, genDate, toDate);

                dtShopComputerData = getShopComputerData(shopId, genDate, toDate);

                // Four count tables keyed by shop and day: order-side and print-side bill counts
                // for receipts (by SaleDate) and for full-tax invoices (by InvoiceDate). A part
                // generates only when both sides have a row for the day and the counts match.
                rs_comm_total_bill_trans = getTotalBillTransaction(shopId, genDate, toDate);
                rs_comm_total_bill_eprint = getTotalBillEPrintReceipt(shopId, genDate, toDate, transactionID, computerID);

                rs_fulltax_total_bill_trans = getTotalBillTransactionFullTax(shopId, genDate, toDate);
                rs_fulltax_total_bill_eprint = getTotalBillEPrintReceiptFullTax(shopId, genDate, toDate);

                // History is read against genDate, the start of the range, so in a multi-day run
                // every day is gated by each shop's latest history row before the first day, not
                // the day before itself.
                dtHistoryData = getHistoryData(genDate);

                // Parsed again here so the loop uses the final range; both ends are inclusive.
                fromDate = DateTime.Parse(genDate, new CultureInfo("en-GB"));
                toToDate = DateTime.Parse(toDate, new CultureInfo("en-GB"));

                resultText = "";

                // One pass per calendar day. A reversed range runs no pass at all, so the label
                // stays empty and the link hidden.
                for (DateTime d = fromDate; d <= toToDate; d = d.AddDays(1))
                {

                    // Folder year, month and file date part follow the day being generated, not
                    // the current date.
                    monthTH = d.ToString("MMMM", new CultureInfo("th-TH"));
                    yearTH = d.ToString("yyyy", new CultureInfo("th-TH"));
                    extDate = d.ToString("_yyyy_MM_dd_", new CultureInfo("th-TH"));

                    // With no shops in the range, each day's pass reports "No transaction data."
                    // and hides the link.
                    if (dtShopData.Rows.Count > 0)
                    {

                        for (int i = 0; i < dtShopData.Rows.Count; i++)
                        {
                            // Reset from the setting for every shop, because createFileFolder
                            // extends dirPath through ref; without it, the second shop's folder
                            // would be created inside the first shop's month folder.
                            dirPath = WebConfigurationManager.AppSettings["ExchangeDirectory"].ToString()+"EJournalFiles\\";

                            // Builds <ExchangeDirectory>EJournalFiles\<ProductLevelName>\<Buddhist
                            // year>\<Thai month name> and also stores it in session for the
                            // single-shop download.
                            createFileFolder(ref dirPath, dtShopData.Rows[i]["ProductLevelName"].ToString(), yearTH, monthTH);

                            where = "ShopID = " + dtShopData.Rows[i]["ShopID"].ToString();

                            // DataTable.Select with "ShopID = n" picks this shop's computers from
                            // the range-wide table.
                            drShopData = dtShopComputerData.Select(where);

                            // GetUpperBound(0) >= 0 is the same test as Length > 0, and is used
                            // that way throughout.
                            if (drShopData.GetUpperBound(0) >= 0)
                            {
                                // Both the receipt part and the full-tax part run for each
                                // computer. The count checks are per shop and day, so every
                                // computer of a shop gets the same verdict, and a failing verdict
                                // raises countHistory once per computer.
                                for (int j = 0; j < drShopData.Length; j++)
                                {
                                    where = "ShopID = " + dtShopData.Rows[i]["ShopID"].ToString();

                                    where += " AND SaleDate = #" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "#";

                                    // Receipt counts for this shop and day; #...# is the DataTable
                                    // expression syntax for a date literal.
                                    drs_comm_total_bill_trans = rs_comm_total_bill_trans.Select(where);
                                    drs_comm_total_bill_eprint = rs_comm_total_bill_eprint.Select(where);

                                    where = "ShopID = " + dtShopData.Rows[i]["ShopID"].ToString();
                                    where += " AND InvoiceDate = #" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "#";

                                    // Full-tax counts are matched on InvoiceDate rather than
                                    // SaleDate.
                                    drs_fulltax_total_bill_trans = rs_fulltax_total_bill_trans.Select(where);
                                    drs_fulltax_total_bill_eprint = rs_fulltax_total_bill_eprint.Select(where);

                                    where = "ShopID = " + dtShopData.Rows[i]["ShopID"].ToString();
                                    // The shop's latest history row before genDate; only element 0
                                    // is read below.
                                    drHistoryData = dtHistoryData.Select(where);

                                    // Snapshot that lets the full-tax part see whether the receipt
                                    // part of this same iteration took a failure branch.
                                    int countHistoryBefore = countHistory;

                                    // The receipt part runs only when at least one side has a
                                    // count row, so a day with neither writes nothing for
                                    // receipts.
                                    if (drs_comm_total_bill_trans.GetUpperBound(0) >= 0 || drs_comm_total_bill_eprint.GetUpperBound(0) >= 0)
                                    {
                                        // Both sides present leads to the count comparison; only
                                        // one side present ends in the "Data is not equal."
                                        // branch.
                                        if (drs_comm_total_bill_trans.GetUpperBound(0) >= 0 && drs_comm_total_bill_eprint.GetUpperBound(0) >= 0)
                                        {
                                            // For example, 120 order bills against 118 printed
                                            // receipts writes "Bill amount is not equal." with
                                            // GenStatus 99, while 120 against 120 goes on to the
                                            // history gate.
                                            if (Convert.ToInt32(drs_comm_total_bill_trans[0]["TotalBill"]) == Convert.ToInt32(drs_comm_total_bill_eprint[0]["TotalBill"]))
                                            {
                                                // A shop with no earlier history row is allowed to
                                                // generate.
                                                if (drHistoryData.GetUpperBound(0) >= 0)
                                                {
                                                    if (drHistoryData[0]["GenStatus"].ToString() == "1") { isGenerateHistory = true; }
                                                    else if (drHistoryData[0]["GenStatus"].ToString() == "99") { isGenerateHistory = false; }
                                                }
                                                else { isGenerateHistory = true; }

                                                // Success path: the history INSERT is opened before
                                                // the PDF is built and closed only after
                                                // createEJournalPDF returns, so EndGenerateTime
                                                // follows file creation. If the PDF call throws,
                                                // Page_Load's catch runs and the day's db.sqlExecute
                                                // is never reached.
                                                if (isGenerateHistory)
                                                {
                                                    // Deleting first means rerunning a day replaces its
                                                    // history row instead of adding a second one, since
                                                    // the statements run in order.
                                                    sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");

                                                    sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                    // VALUES is left open after StartGenerateTime; the
                                                    // remaining columns are appended once the file
                                                    // exists.
                                                    sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Success.','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-GB")) + "'");

                                                    // Transaction list and print lines for this shop,
                                                    // computer and day, both limited to print types 0
                                                    // and 2.
                                                    dtTransactionData = getTransactionData(dtShopData.Rows[i]["ShopID"].ToString(), drShopData[j]["ComputerID"].ToString(), d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")));
                                                    dtEJData = getEJData(dtShopData.Rows[i]["ShopID"].ToString(), drShopData[j]["ComputerID"].ToString(), d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")));

                                                    // One HTML table per receipt, or a single no-data
                                                    // table when the computer had no print rows that
                                                    // day.
                                                    sbTb = genEJournalTable(dtTransactionData, dtEJData, lang);

                                                    // "EJ_" + ProductLevelCode + extDate + computer
                                                    // number padded by "##00" to at least two digits:
                                                    // computer 3 gives "03", 12 gives "12", 123 gives
                                                    // "123".
                                                    EJFileName = "EJ_" + dtShopData.Rows[i]["ProductLevelCode"].ToString() + extDate + Convert.ToInt32(drShopData[j]["ComputerID"]).ToString("##00") + ".pdf";

                                                    // Replaces any file of the same name in this shop's
                                                    // month folder.
                                                    createEJournalPDF(dirPath, EJFileName, sbTb.ToString());

                                                    // Closes the INSERT with EndGenerateTime, GenStatus
                                                    // 1, create and update stamps for staffId, and
                                                    // Deleted 0.
                                                    sbSql.Append(",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-GB")) + "',1,NOW()," + staffId + ",NOW()," + staffId + ",0);");

                                                    // resultText collects one line per case and is shown
                                                    // only when some failure branch was taken.
                                                    resultText = resultText + "<br />EJ " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Success.";
                                                }
                                                else
                                                {
                                                    // The previous status was 99, so no PDF is made and
                                                    // a new 99 row is written for this day. That row
                                                    // then becomes the latest earlier row for the next
                                                    // day's run, which is blocked the same way.
                                                    countHistory++;

                                                    sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");

                                                    sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                    sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','History Problem.Please check history before this date.',NULL,NULL,99,NOW(),");
                                                    sbSql.Append(staffId);
                                                    sbSql.Append(",NOW(),");
                                                    sbSql.Append(staffId);
                                                    sbSql.Append(",0);");

                                                    resultText = resultText + "<br />EJ " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : History Problem.Please check history before this date.";
                                                }

                                            }
                                            else
                                            {
                                                // Both counts exist but differ; GenStatus 99 with no
                                                // generate times.
                                                countHistory++;

                                                sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");
                                                sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Bill amount is not equal.',NULL,NULL,99,NOW(),");
                                                sbSql.Append(staffId);
                                                sbSql.Append(",NOW(),");
                                                sbSql.Append(staffId);
                                                sbSql.Append(",0);");

                                                resultText = resultText + "<br />EJ " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Bill amount is not equal.";
                                            }
                                        }
                                        else
                                        {
                                            // Only one side has a count row for this shop and day.
                                            countHistory++;

                                            sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");
                                            sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                            sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Data is not equal.',NULL,NULL,99,NOW(),");
                                            sbSql.Append(staffId);
                                            sbSql.Append(",NOW(),");
                                            sbSql.Append(staffId);
                                            sbSql.Append(",0);");

                                            resultText = resultText + "<br />EJ " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Data is not equal.";
                                        }
                                    }

                                    // The full-tax part runs after the receipt part whatever the
                                    // receipt outcome, with the same structure applied to invoice
                                    // counts.
                                    if (drs_fulltax_total_bill_trans.GetUpperBound(0) >= 0 || drs_fulltax_total_bill_eprint.GetUpperBound(0) >= 0)
                                    {
                                        if (drs_fulltax_total_bill_trans.GetUpperBound(0) >= 0 && drs_fulltax_total_bill_eprint.GetUpperBound(0) >= 0)
                                        {
                                            // Order-side invoice count against stored full-tax
                                            // print count for this shop and day.
                                            if (Convert.ToInt32(drs_fulltax_total_bill_trans[0]["TotalBill"]) == Convert.ToInt32(drs_fulltax_total_bill_eprint[0]["TotalBill"]))
                                            {
                                                if (drHistoryData.GetUpperBound(0) >= 0)
                                                {
                                                    if (drHistoryData[0]["GenStatus"].ToString() == "1") { isGenerateHistory = true; }
                                                    else if (drHistoryData[0]["GenStatus"].ToString() == "99") { isGenerateHistory = false; }
                                                }
                                                else { isGenerateHistory = true; }

                                                // The full-tax PDF is produced even when the receipt
                                                // part of this iteration failed; only the history
                                                // row is held back.
                                                if (isGenerateHistory)
                                                {
                                                    // a receipt failure of this shop and day keeps its history row
                                                    if (countHistory == countHistoryBefore)
                                                    {
                                                        // When the receipt part succeeded in this iteration,
                                                        // this DELETE removes the Success row it just
                                                        // inserted, and the new INSERT leaves a single
                                                        // Success row for the shop and day.
                                                        sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");

                                                        sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                        sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Success.','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-GB")) + "'");
                                                    }

                                                    // The full-tax variants alias the invoice IDs as
                                                    // ComputerID and TransactionID, so genEJournalTable
                                                    // reads the same column names for both parts.
                                                    dtTransactionData = getTransactionDataFullTax(dtShopData.Rows[i]["ShopID"].ToString(), drShopData[j]["ComputerID"].ToString(), d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")));
                                                    dtEJData = getFullTaxEJData(dtShopData.Rows[i]["ShopID"].ToString(), drShopData[j]["ComputerID"].ToString(), d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")));

                                                    sbTb = genEJournalTable(dtTransactionData, dtEJData, lang);

                                                    // Same naming with the "Full_Tax_EJ_" prefix,
                                                    // written to the same folder as the receipt file.
                                                    EJFileName = "Full_Tax_EJ_" + dtShopData.Rows[i]["ProductLevelCode"].ToString()+extDate + Convert.ToInt32(drShopData[j]["ComputerID"]).ToString("##00") + ".pdf";

                                                    createEJournalPDF(dirPath, EJFileName, sbTb.ToString());

                                                    // The INSERT is closed under the same condition that
                                                    // opened it, so the SQL text stays balanced when the
                                                    // receipt failure row is kept.
                                                    if (countHistory == countHistoryBefore) { sbSql.Append(",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", new CultureInfo("en-GB")) + "',1,NOW()," + staffId + ",NOW()," + staffId + ",0);"); }

                                                    resultText = resultText + "<br />Full Tax " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Success.";
                                                }
                                                else
                                                {
                                                    // This DELETE also removes any Success row the
                                                    // receipt part inserted for the same shop and day,
                                                    // leaving the 99 row.
                                                    countHistory++;

                                                    sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");

                                                    sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                    sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','History Problem.Please check history before this date.',NULL,NULL,99,NOW(),");
                                                    sbSql.Append(staffId);
                                                    sbSql.Append(",NOW(),");
                                                    sbSql.Append(staffId);
                                                    sbSql.Append(",0);");

                                                    resultText = resultText + "<br />Full Tax " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : History Problem.Please check history before this date.";
                                                }

                                            }
                                            else
                                            {
                                                // Invoice counts differ; as in the other failure
                                                // branches, the DELETE replaces whatever row the
                                                // receipt part wrote for this day.
                                                countHistory++;

                                                sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");
                                                sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                                sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Full tax amount is not equal.',NULL,NULL,99,NOW(),");
                                                sbSql.Append(staffId);
                                                sbSql.Append(",NOW(),");
                                                sbSql.Append(staffId);
                                                sbSql.Append(",0);");

                                                resultText = resultText + "<br />Full Tax " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Full tax amount is not equal.";
                                            }
                                        }
                                        else
                                        {
                                            // Only one side has an invoice count row for this shop
                                            // and day.
                                            countHistory++;

                                            sbSql.Append("\r\n DELETE FROM historyofcreateejournal WHERE ShopID = " + dtShopData.Rows[i]["ShopID"].ToString() + " AND SaleDate = '" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "';");
                                            sbSql.Append("\r\n INSERT INTO historyofcreateejournal(ShopID,SaleDate,Description,StartGenerateTime,EndGenerateTime,GenStatus,CreateDate,CreateBy,UpdateDate,UpdateBy,Deleted)");
                                            sbSql.Append("\r\n VALUES(" + dtShopData.Rows[i]["ShopID"].ToString() + ",'" + d.ToString("yyyy-MM-dd", new CultureInfo("en-GB")) + "','Full tax data is not equal.',NULL,NULL,99,NOW(),");
                                            sbSql.Append(staffId);
                                            sbSql.Append(",NOW(),");
                                            sbSql.Append(staffId);
                                            sbSql.Append(",0);");

                                            resultText = resultText + "<br />Full Tax " + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : Full tax data is not equal.";
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A shop with orders but no computer rows counts as a failure; no
                                // history row is written for it.
                                countHistory++;
                                resultText = resultText + "<br />" + d.ToString("dd/MM/yyyy") + " : " + dtShopData.Rows[i]["ProductLevelName"].ToString() + " : No computer data.";
                            }
                        }

                        // The builder holds every statement appended since the run began and is
                        // sent as one batch through db.sqlExecute on conn at the end of each day's
                        // shops.
                        if (sbSql.ToString() != "")
                        {
                            db.sqlExecute(sbSql.ToString(), conn);
                        }

                        // Set on each day's pass from the run-wide countHistory, so the text left
                        // after the last day is what the page shows. With no failures the link
                        // keeps its markup text and the label reads "Success."; otherwise the link
                        // announces partial success and the label lists resultText.
                        if (countHistory == 0)
                        {
                            linkDownload.Visible = true;
                            lbShowTb.Text = "Success.";
                        }
                        else
                        {
                            // The download is still offered, since successful shops and days have
                            // files on disk.
                            linkDownload.Text = "Download.Generate Success.[Some Shop]";
                            linkDownload.Visible = true;
                            lbShowTb.Text = "Failed. Cannot create pdf file.Because " + resultText;
                        }
                    }
                    else
                    {
                        // dtShopData covers the whole range, so this branch is taken for every day
                        // or for none.
                        linkDownload.Visible = false;
                        lbShowTb.Text = "No transaction data.";
                    }

                }
            }
        }
        catch (Exception x)
        {
            // Shows the message and stack trace of whatever stopped the run, overwriting any text
            // set by the inner catches.
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
        }
    }

    /// <summary>
    /// Keeps only the comma-separated parts that parse as int, rewritten in canonical form: " 5,
    /// x,007" becomes "5,7". If no part is valid the result is "0", so IN(0) is used rather than an
    /// empty list. Null or empty input is returned unchanged, and "-1" survives as "-1", which the
    /// query helpers read as no shop filter.
    /// </summary>
    protected string cleanIdList(string ids)
    {
        if (string.IsNullOrEmpty(ids)) { return ids; }

        List<string> validIds = new List<string>();

        foreach (string part in ids.Split(','))
        {
            int id;
            if (int.TryParse(part.Trim(), out id)) { validIds.Add(id.ToString()); }
        }

        // Placeholder so the caller never receives an empty list from non-empty input.
        if (validIds.Count == 0) { validIds.Add("0"); }

        return string.Join(",", validIds.ToArray());
    }

    /// <summary>
    /// Distinct shops with any ordertransaction row between genDate and toDate inclusive, joined to
    /// productlevel on ShopID = ProductLevelID for code and name; a shop without a productlevel row
    /// drops out. Ordered by code, so folders and report lines follow shop code.
    /// </summary>
    protected DataTable getShopData(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT DISTINCT t0.ShopID,p0.ProductLevelCode,p0.ProductLevelName";
        sql += "\r\n FROM ordertransaction t0";
        sql += "\r\n #INNER JOIN eprintreceiptdetail t1 ON t0.TransactionID=t1.TransactionID AND t0.ComputerID=t1.ComputerID";
        sql += "\r\n INNER JOIN productlevel p0 ON t0.ShopID=p0.ProductLevelID";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.SaleDate >= '" + genDate + "'";
        sql += "\r\n AND t0.SaleDate <= '" + toDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }

        sql += "\r\n ORDER BY p0.ProductLevelCode,p0.ProductLevelName";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Distinct shop and computer pairs with orders anywhere in the range. A computer that sold on
    /// any day of the range gets a PDF for every day, showing the no-data table on days it had no
    /// print rows.
    /// </summary>
    protected DataTable getShopComputerData(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT DISTINCT t0.ShopID,t0.ComputerID";

        sql += "\r\n FROM ordertransaction t0";
        sql += "\r\n #INNER JOIN eprintreceiptdetail t1 ON t0.TransactionID=t1.TransactionID AND t0.ComputerID=t1.ComputerID";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.SaleDate >= '" + genDate + "'";
        sql += "\r\n AND t0.SaleDate <= '" + toDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }

        sql += "\r\n ORDER BY t0.ShopID,t0.ComputerID";

        return db.List(sql, conn);

    }

    /// <summary>
    /// One row per transaction and print type for a single day, restricted to print types 0 and 2;
    /// an empty compId means all computers. genEJournalTable walks these rows to order the output.
    /// </summary>
    protected DataTable getTransactionData(string shopId, string compId, string genDate)
    {
        string sql = "SELECT DISTINCT t0.ShopID,t0.ComputerID,t0.TransactionID,t1.PrintReceiptType";
        sql += "\r\n FROM eprintreceipttransactiondetail t0";
        sql += "\r\n INNER JOIN eprintreceiptdetail t1 ON t0.TransactionID=t1.TransactionID AND t0.ComputerID=t1.ComputerID";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.SaleDate = '" + genDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }
        if (compId != "") { sql += "\r\n AND t0.ComputerID IN(" + compId + ")"; }

        sql += "\r\n AND t1.PrintReceiptType in('0','2')";
        sql += "\r\n ORDER BY t0.ShopID,t0.ComputerID,t0.TransactionID,t1.PrintReceiptType";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Full-tax counterpart reading eprintfulltaxinvoicedetail by InvoiceDate, restricted to print
    /// types 3 and 4 with PrintNo 0.
    /// </summary>
    protected DataTable getTransactionDataFullTax(string shopId, string compId, string genDate)
    {
        string sql = "SELECT DISTINCT t0.ShopID,t0.FullTaxInvoiceComputerID as ComputerID,t0.FullTaxInvoiceID as TransactionID,t1.PrintReceiptType";
        sql += "\r\n FROM eprintfulltaxinvoicedetail t0";
        sql += "\r\n INNER JOIN eprintreceiptdetail t1 ON t0.FullTaxInvoiceID=t1.TransactionID AND t0.FullTaxInvoiceComputerID=t1.ComputerID";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.InvoiceDate = '" + genDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }
        if (compId != "") { sql += "\r\n AND t0.FullTaxInvoiceComputerID IN(" + compId + ")"; }

        sql += "\r\n AND t1.PrintReceiptType in('3','4') AND t1.PrintNo=0";
        sql += "\r\n ORDER BY t0.ShopID,t0.FullTaxInvoiceComputerID,t0.FullTaxInvoiceID,t1.PrintReceiptType";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Every print line (left, center and right text, line type and font) for PrintNo 0 and types 0
    /// and 2, ordered by transaction, type and LineOrder so lines render in print order. The LEFT
    /// JOIN keeps lines without a font row; their FontName is DBNull, which reads as empty and
    /// falls back to the default font in genEJournalTable.
    /// </summary>
    protected DataTable getEJData(string shopId, string compId, string genDate)
    {
        string sql = "SELECT t0.ShopID,t0.ComputerID,t0.TransactionID,t1.PrintReceiptType,";
        sql += "\r\n t1.LineOrder,";
        sql += "\r\n t1.LeftText,";
        sql += "\r\n t1.CenterText,";
        sql += "\r\n t1.RightText,";
        sql += "\r\n t1.LineType,";
        sql += "\r\n t1.FontType,";
        sql += "\r\n t3.FontName";

        sql += "\r\n FROM eprintreceipttransactiondetail t0";
        sql += "\r\n INNER JOIN eprintreceiptdetail t1 ON t0.TransactionID=t1.TransactionID AND t0.ComputerID=t1.ComputerID";
        sql += "\r\n LEFT JOIN eprintreceiptdetailfonttype t3 ON t1.TransactionID=t3.TransactionID AND t1.ComputerID=t3.ComputerID AND t1.FontType = t3.FontType AND t1.PrintReceiptType = t3.PrintReceiptType";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.SaleDate = '" + genDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }
        if (compId != "" && compId != "-1") { sql += "\r\n AND t0.ComputerID IN(" + compId + ")"; }

        sql += "\r\n AND t1.PrintNo = '0'";
        sql += "\r\n AND t1.PrintReceiptType in('0','2')";

        sql += "\r\n ORDER BY t0.ShopID,t0.ComputerID,t0.TransactionID,t1.PrintReceiptType,t1.LineOrder";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Full-tax counterpart; the INNER JOIN to the font table leaves out any line that has no font
    /// row.
    /// </summary>
    protected DataTable getFullTaxEJData(string shopId, string compId, string genDate)
    {
        string sql = "SELECT t0.ShopID,t0.FullTaxInvoiceComputerID as ComputerID,t0.FullTaxInvoiceID as TransactionID,t1.PrintReceiptType,";
        sql += "\r\n t1.LineOrder,";
        sql += "\r\n t1.LeftText,";
        sql += "\r\n t1.CenterText,";
        sql += "\r\n t1.RightText,";
        sql += "\r\n t1.LineType,";
        sql += "\r\n t1.FontType,";
        sql += "\r\n t3.FontName";

        sql += "\r\n FROM eprintfulltaxinvoicedetail t0";
        sql += "\r\n INNER JOIN eprintreceiptdetail t1 ON t0.FullTaxInvoiceID=t1.TransactionID AND t0.FullTaxInvoiceComputerID=t1.ComputerID";
        sql += "\r\n INNER JOIN eprintreceiptdetailfonttype t3 ON t1.TransactionID=t3.TransactionID AND t1.ComputerID=t3.ComputerID AND t1.FontType = t3.FontType AND t1.PrintReceiptType = t3.PrintReceiptType";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND t0.InvoiceDate = '" + genDate + "'";

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND t0.ShopID IN(" + shopId + ")"; }
        if (compId != "" && compId != "-1") { sql += "\r\n AND t0.FullTaxInvoiceComputerID IN(" + compId + ")"; }

        sql += "\r\n AND t1.PrintNo = '0'";
        sql += "\r\n AND t1.PrintReceiptType in('3','4')  AND t1.PrintNo=0";

        sql += "\r\n ORDER BY t0.ShopID,t0.FullTaxInvoiceComputerID,t0.FullTaxInvoiceID,t1.PrintReceiptType,t1.LineOrder";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Distinct order bills in the range with TransactionStatusID 2, 5 or 8 and ReceiptID above 0;
    /// an empty date skips that bound. Page_Load turns the result into the ID lists for
    /// getTotalBillEPrintReceipt.
    /// </summary>
    protected DataTable getBillTransaction(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT DISTINCT TransactionID,ComputerID";

        sql += "\r\n FROM ordertransaction";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND TransactionStatusID IN(2,5,8)";  // receipt 
        sql += "\r\n AND ReceiptID>0";

        if (genDate != "") { sql += "\r\n AND SaleDate >= '" + genDate + "'"; }
        if (toDate != "") { sql += "\r\n AND SaleDate <= '" + toDate + "'"; }

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND ShopID IN(" + shopId + ")"; }

        sql += "\r\n ORDER BY TransactionID,ComputerID";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Per shop and day, the number of distinct (TransactionID, ComputerID) pairs under the same
    /// filter as getBillTransaction; MySQL's COUNT(DISTINCT a,b) counts distinct combinations with
    /// no null member.
    /// </summary>
    protected DataTable getTotalBillTransaction(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT ShopID,SaleDate,COUNT(DISTINCT TransactionID,ComputerID) AS TotalBill";

        sql += "\r\n FROM ordertransaction";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND TransactionStatusID IN(2,5,8)";  // receipt 
        sql += "\r\n AND ReceiptID>0";

        if (genDate != "") { sql += "\r\n AND SaleDate >= '" + genDate + "'"; }
        if (toDate != "") { sql += "\r\n AND SaleDate <= '" + toDate + "'"; }

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND ShopID IN(" + shopId + ")"; }

        sql += "\r\n GROUP BY ShopID,SaleDate";
        sql += "\r\n ORDER BY ShopID,SaleDate DESC";

        return db.List(sql, conn);

    }

    /// <summary>
    /// The matching count over stored receipt print headers with ReceiptDocType 8, narrowed by the
    /// ID lists built in Page_Load. The TransactionID and ComputerID lists are applied as two
    /// independent IN filters, and an empty list adds no filter.
    /// </summary>
    protected DataTable getTotalBillEPrintReceipt(string shopId, string genDate, string toDate, string transId, string compId)
    {
        string sql = "SELECT ShopID,SaleDate,COUNT(DISTINCT TransactionID,ComputerID) AS TotalBill";

        sql += "\r\n FROM eprintreceipttransactiondetail";
        sql += "\r\n WHERE ReceiptDocType=8 ";

        if (genDate != "") { sql += "\r\n AND SaleDate >= '" + genDate + "'"; }
        if (toDate != "") { sql += "\r\n AND SaleDate <= '" + toDate + "'"; }

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND ShopID IN(" + shopId + ")"; }
        if (transId != "" && transId != "-1") { sql += "\r\n AND TransactionID IN(" + transId + ")"; }
        if (compId != "" && compId != "-1") { sql += "\r\n AND ComputerID IN(" + compId + ")"; }

        sql += "\r\n GROUP BY ShopID,SaleDate";
        sql += "\r\n ORDER BY ShopID,SaleDate DESC";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Order-side full-tax invoice count per shop and InvoiceDate, counting distinct invoice and
    /// computer pairs.
    /// </summary>
    protected DataTable getTotalBillTransactionFullTax(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT ShopID,InvoiceDate,COUNT(DISTINCT FullTaxInvoiceID,FullTaxInvoiceComputerID) AS TotalBill";

        sql += "\r\n FROM ordertransactionfulltaxinvoice";
        sql += "\r\n WHERE 1=1";

        if (genDate != "") { sql += "\r\n AND InvoiceDate >= '" + genDate + "'"; }
        if (toDate != "") { sql += "\r\n AND InvoiceDate <= '" + toDate + "'"; }

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND ShopID IN(" + shopId + ")"; }

        sql += "\r\n GROUP BY ShopID,InvoiceDate";
        sql += "\r\n ORDER BY ShopID,InvoiceDate DESC";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Print-side full-tax invoice count per shop and InvoiceDate, with the same pair counting.
    /// </summary>
    protected DataTable getTotalBillEPrintReceiptFullTax(string shopId, string genDate, string toDate)
    {
        string sql = "SELECT ShopID,InvoiceDate,COUNT(DISTINCT FullTaxInvoiceID,FullTaxInvoiceComputerID) AS TotalBill";

        sql += "\r\n FROM eprintfulltaxinvoicedetail";
        sql += "\r\n WHERE 1=1";

        if (genDate != "") { sql += "\r\n AND InvoiceDate >= '" + genDate + "'"; }
        if (toDate != "") { sql += "\r\n AND InvoiceDate <= '" + toDate + "'"; }

        if (shopId != "" && shopId != "-1") { sql += "\r\n AND ShopID IN(" + shopId + ")"; }

        sql += "\r\n GROUP BY ShopID,InvoiceDate";
        sql += "\r\n ORDER BY ShopID,InvoiceDate DESC";

        return db.List(sql, conn);

    }

    /// <summary>
    /// For each shop, the rows whose SaleDate equals the shop's greatest SaleDate strictly before
    /// genDate. With rows on D-3 (status 1) and D-1 (status 99) and genDate D, only the D-1 row
    /// with 99 is returned. A shop with no earlier row returns nothing, and an empty genDate takes
    /// each shop's latest row overall.
    /// </summary>
    protected DataTable getHistoryData(string genDate)
    {
        string sql = "SELECT a.ShopID,a.SaleDate,a.GenStatus";

        sql += "\r\n FROM historyofcreateejournal AS a";
        sql += "\r\n WHERE 1=1";
        sql += "\r\n AND a.SaleDate=(SELECT MAX(SaleDate) FROM historyofcreateejournal AS b WHERE b.ShopID=a.ShopID";

        if (genDate != "") { sql += "\r\n AND b.SaleDate < '" + genDate + "'"; }

        sql += ")";
        sql += "\r\n ORDER BY a.ShopID,a.SaleDate DESC";

        return db.List(sql, conn);

    }

    /// <summary>
    /// Builds the HTML that createEJournalPDF renders. With no transaction rows it emits one table
    /// holding the no-data message, in Thai when lang is 2. Otherwise each transaction row whose
    /// type is one of 0, 2, 3 or 4 yields one 230-wide table of that transaction's lines of that
    /// type, one table row per line; a transaction with no lines emits nothing. Line text goes into
    /// the HTML exactly as stored.
    /// </summary>
    protected StringBuilder genEJournalTable(DataTable rsTrans, DataTable rs, int lang)
    {
        StringBuilder sbTb = new StringBuilder();

        string where = "";

        string txtNoDataEJ = "No Invoice Data.";

        string[] arrFont = null;

        // Each transaction row carries one type, so at most one pass of the inner loop gets past
        // the type check.
        int[] PrintReceiptType={ 0, 2, 3, 4};

        DataRow[] drFindEJData = null;

        if (lang == 2)
        {
            txtNoDataEJ = "ไม่มีข้อมูลการขาย";
        }

        if (rsTrans.Rows.Count == 0)
        {
            sbTb.Append("<table border='0' width='230' style='white-space:nowrap;'>");
            sbTb.Append("<tr><td colspan='4'><div align=\"center\" style=\"font-size: 11pt; \" class=\"text\">" + txtNoDataEJ + "</div></td></tr>");
            sbTb.Append("</table>");
        }
        else
        {
            for (int ii = 0; ii < rsTrans.Rows.Count; ii++)
            {

                for (int i = 0; i < PrintReceiptType.Length; i++)
                {
                    arrFont = null;

                    // Skips the array entries that differ from this row's type.
                    if (rsTrans.Rows[ii]["PrintReceiptType"].ToString() != PrintReceiptType[i].ToString()) { continue; }

                    where = "TransactionID = " + rsTrans.Rows[ii]["TransactionID"].ToString();

                    where+=" AND PrintReceiptType = " + PrintReceiptType[i];

                    // Filters on TransactionID and type only; rs already holds just one shop,
                    // computer and day.
                    drFindEJData = rs.Select(where);

                    if (drFindEJData.GetUpperBound(0) >= 0)
                    {
                        sbTb.Append("<table border='0' width='230' style='white-space:nowrap;'>");

                        for (int x = 0; x < drFindEJData.Length; x++)
                        {
                            sbTb.Append("<tr>");

                            // FontName is a comma list whose element 1 is used as the font size;
                            // an empty value, including DBNull, falls back to Tahoma size 11.
                            // Every span is styled Tahoma, whatever element 0 holds.
                            if (drFindEJData[x]["FontName"].ToString() != "")
                            {
                                arrFont = drFindEJData[x]["FontName"].ToString().Split(',');
                            }
                            else
                            {
                                arrFont = new string[3] { "Tahoma", "11", "0" };
                            }

                            // Dispatch by LineType: 7 gives a row of '=' characters, 8 a dashed
                            // rule, 6 a blank row, and any other type up to three text cells.
                            if (drFindEJData[x]["LineType"].ToString() != "7")
                            {
                                if (drFindEJData[x]["LineType"].ToString() != "8")
                                {
                                    if (drFindEJData[x]["LineType"].ToString() != "6")
                                    {
                                        // Each of the left, center and right texts gets a cell
                                        // only when non-empty, so a row can span fewer than four
                                        // columns.
                                        if (drFindEJData[x]["LeftText"].ToString() != "")
                                        {
                                            sbTb.Append("<td align='left'");

                                            // Types 13 and 4 set fixed spans: type 13 gives left
                                            // 1, center 2, right 1, and type 4 gives left 2,
                                            // center 1, right 1, so a full line fills four columns
                                            // either way.
                                            if (drFindEJData[x]["LineType"].ToString() == "13")
                                            {
                                                sbTb.Append(" colspan='1'>");
                                            }
                                            else if (drFindEJData[x]["LineType"].ToString() == "4")
                                            {
                                                sbTb.Append(" colspan='2'>");
                                            }
                                            else
                                            {
                                                // Other types take their span from
                                                // colspanOfLineType, whose text also closes the
                                                // opening td tag.
                                                sbTb.Append(colspanOfLineType(drFindEJData[x]["LineType"].ToString()));
                                            }

                                            sbTb.Append("<span style=\"font-family:Tahoma; font-size:" + arrFont[1].Replace(",", "") + ";\">" + drFindEJData[x]["LeftText"].ToString() + "</span>");
                                            sbTb.Append("</td>");
                                        }

                                        if (drFindEJData[x]["CenterText"].ToString() != "")
                                        {
                                            // For types 13 and 4 the center text is left-aligned;
                                            // other types center it.
                                            if (drFindEJData[x]["LineType"].ToString() == "13")
                                            {
                                                sbTb.Append("<td align='left' colspan='2'>");
                                            }
                                            else if (drFindEJData[x]["LineType"].ToString() == "4")
                                            {
                                                sbTb.Append("<td align='left' colspan='1'>");
                                            }
                                            else
                                            {
                                                sbTb.Append("<td align='center'");
                                                sbTb.Append(colspanOfLineType(drFindEJData[x]["LineType"].ToString()));
                                            }
                                            sbTb.Append("<span style=\"font-family:Tahoma; font-size:" + arrFont[1].Replace(",", "") + ";\">" + drFindEJData[x]["CenterText"].ToString() + "</span>");
                                            sbTb.Append("</td>");
                                        }

                                        if (drFindEJData[x]["RightText"].ToString() != "")
                                        {
                                            sbTb.Append("<td align='right'");

                                            if (drFindEJData[x]["LineType"].ToString() == "13")
                                            {
                                                sbTb.Append(" colspan='1'>");
                                            }
                                            else if (drFindEJData[x]["LineType"].ToString() == "4")
                                            {
                                                sbTb.Append(" colspan='1'>");
                                            }
                                            else
                                            {
                                                sbTb.Append(colspanOfLineType(drFindEJData[x]["LineType"].ToString()));
                                            }

                                            sbTb.Append("<span style=\"font-family:Tahoma; font-size:" + arrFont[1].Replace(",", "") + ";\">" + drFindEJData[x]["RightText"].ToString() + "</span>");
                                            sbTb.Append("</td>");
                                        }
                                    }
                                    else
                                    {
                                        sbTb.Append("<td colspan='4'>&nbsp;</td>");
                                    }
                                }
                                else
                                {
                                    sbTb.Append("<td colspan='4'><div style=\"font-family:Tahoma; font-size:" + arrFont[1].Replace(",", "") + ";  vertical-align:bottom; height: 14px; \">---------------------------------------------------------------</div></td>");
                                }
                            }
                            else
                            {
                                sbTb.Append("<td colspan='4'>");
                                sbTb.Append("<div style=\"font-family:Tahoma; font-size:" + arrFont[1].Replace(",", "") + ";  vertical-align:bottom; height: 14px; \">===============================</div>");
                                sbTb.Append("</td>");
                            }

                            sbTb.Append("</tr>");
                        }

                        sbTb.Append("</table>");
                    }
                }
            }
        }

        return sbTb;
    }

    /// <summary>
    /// Maps a line type to the tail of an opening td tag: types 1, 2, 3, 6, 7, 8, 9 and 14 give "
    /// colspan='4'&gt;", types 5 and 10 give " colspan='2'&gt;", and any other type gives an empty
    /// string. The returned text includes the closing '&gt;', so callers append it straight after
    /// the "&lt;td align=..." text.
    /// </summary>
    protected string colspanOfLineType(string strLinetype)
    {
        string[] lineType = {"1",
                 "2",
                 "3",
                 "6",
                 "7",
                 "8",
                 "9",
                 "14"};

        string returnStr;

        returnStr = "";

        // Repeats the same tests for each entry of lineType; the value returned depends only on
        // strLinetype.
        for (int i = 0; i < lineType.Length; i++)
        {
            if (strLinetype.Equals(lineType[i]))
            {
                returnStr = " colspan='4'>";
            }

            if (strLinetype.Equals("5"))
            {
                returnStr = " colspan='2'>";
            }

            if (strLinetype.Equals("10"))
            {
                returnStr = " colspan='2'>";
            }
        }

        return returnStr;
    }

    /// <summary>
    /// Appends shop name, year and month to pathFolder through ref so the caller sees the extended
    /// path, creates the folder chain if missing (Directory.CreateDirectory also creates any
    /// missing parent folders), and stores the path in session. On failure it writes the label and
    /// rethrows, so Page_Load's catch ends the run.
    /// </summary>
    protected void createFileFolder(ref string pathFolder, string shopName, string year, string month)
    {
        try
        {
            pathFolder = pathFolder + shopName + "\\" + year + "\\" + month;

            if (!Directory.Exists(pathFolder))
            {
                Directory.CreateDirectory(pathFolder);
            }

            // Each call overwrites the value, so after a run it holds the folder for the last shop
            // of the last day; for a single-shop range spanning two months, that is the later
            // month's folder.
            Session["PagePathFilePDF"] = pathFolder; 
        }
        catch (Exception x)
        {
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
            throw;
        }
    }

    /// <summary>
    /// Renders one HTML string into a PDF with zero margins, each page 230 points wide and as tall
    /// as the table it holds. It first parses the HTML with iText's HtmlWorker, sizes the first
    /// page from the first parsed element, then adds the elements in order. On failure it writes
    /// the label and rethrows.
    /// </summary>
    protected void createEJournalPDF(string pathFolder, string fileName, string tb)
    {
        try
        {
            int dataNumber = 0;

            // An existing file of the same name is removed first, so every run rewrites the day's
            // file.
            if (File.Exists(pathFolder + "\\" + fileName))
            {
                File.Delete(pathFolder + "\\" + fileName);
            }

            // The font file path comes from the FontFile setting and is registered with
            // FontFactory on every call.
            FontFactory.Register(WebConfigurationManager.AppSettings["FontFile"].ToString());

            StyleSheet style = new StyleSheet();

            // Identity-H encoding lets the parsed text use Unicode glyphs from the registered
            // font, including Thai text.
            style.LoadTagStyle("body", "encoding", "Identity-H");
            style.LoadTagStyle("div", "font-family", "tahoma");
            style.LoadTagStyle("span", "font-family", "tahoma");
            style.LoadTagStyle("div", "font-size", "11");
            style.LoadTagStyle("span", "font-size", "11");
            style.LoadTagStyle("div", "vertical-align", "bottom");
            style.LoadTagStyle("div", "vertical-align", "super");

            List<IElement> parsedList = HtmlWorker.ParseToList(new StringReader(tb), style);

            Rectangle rec = null;

            // Only the first parsed element can set rec: it must be a PdfPTable, and once
            // dataNumber passes 1 no later element matches.
            foreach (IElement o in parsedList)
            {
                dataNumber++;

                if (o is PdfPTable && dataNumber == 1) {
                    rec = new Rectangle(230f, ((PdfPTable)o).TotalHeight);
                    break;
                }
            }

            // Zero margins on all sides, so the 230-point page width is given entirely to the
            // table.
            Document document = new Document(rec, 0, 0, 0, 0);

            PdfWriter.GetInstance(document, new FileStream(pathFolder + "\\" + fileName, FileMode.Create));
            document.Open();

            dataNumber = 0;
            // Second pass: each table after the first sets the page size to its own height before
            // it is added; the first uses the size given to the Document.
            foreach (IElement o in parsedList)
            {
                dataNumber++;

                if (o is PdfPTable && dataNumber != 1) {
                    rec = new Rectangle(230f, ((PdfPTable)o).TotalHeight);
                    document.SetPageSize(rec);
                }
                document.Add(o);
            }

            // Close finishes the PDF and the writer's output to the FileStream opened with
            // FileMode.Create.
            document.Close();
        }
        catch (Exception x)
        {
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
            throw;
        }
    }

    /// <summary>
    /// Names the archive "EJournalFiles_" plus a ddMMyyyyHHmmss timestamp, with "_ShopID&lt;n&gt;"
    /// appended when exactly one shop id is given, and returns the name through ref so downloadFile
    /// can find it. The archive is written at the ExchangeDirectory root. A single shop zips the
    /// folder stored in session; otherwise ExchangeDirectory + folderName is zipped. Errors go to
    /// the label, and the archive is closed in finally.
    /// </summary>
    protected void createZIPFile(string folderName, ref string refZipFileName, string shopId)
    {
        string dirPath = WebConfigurationManager.AppSettings["ExchangeDirectory"].ToString();
        string zipFileName = "EJournalFiles_" + string.Format("{0:ddMMyyyyHHmmss}", DateTime.Now);

        // "5" splits into one part and "5,7" into two; "" also gives one part, which the shopId !=
        // "" test excludes.
        string[] shopIdArr = shopId.Split(',');

        if (shopId != "" && shopId != "-1" && shopIdArr.Length == 1)
        {
            zipFileName = zipFileName + "_ShopID" + shopId;
        }

        // Set before the archive is opened, so the caller gets the name even if zipping fails.
        refZipFileName = zipFileName;

        ZipForge zip = new ZipForge();

        try
        {
            // Creating Zip file (Instance of ZipForge class)
            zip.FileName = dirPath + zipFileName + ".zip";
            zip.EncryptionAlgorithm = ComponentAce.Compression.Archiver.EncryptionAlgorithm.Aes128;
            zip.Options.Recurse = false;
            zip.OpenArchive(FileMode.Create);
            zip.BaseDir = dirPath;

            // The single-shop branch relies on Session["PagePathFilePDF"], set by createFileFolder
            // during an earlier generation run in the same session.
            if (shopId != "" && shopId != "-1" && shopIdArr.Length == 1)
            {
                dirPath = Session["PagePathFilePDF"].ToString();

                zip.AddFiles(dirPath);
            }
            else
            {
                zip.AddFiles(dirPath + folderName);
            }
        }
        catch (Exception x)
        {
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
        }
        finally
        {
            zip.CloseArchive();
        }
    }

    /// <summary>
    /// Same naming and archive settings as the other overload, but both branches zip
    /// ExchangeDirectory + folderName.
    /// </summary>
    protected void createZIPFile(string folderName, ref string refZipFileName, string shopId, string shopName, string year, string month)
    {
        string dirPath = WebConfigurationManager.AppSettings["ExchangeDirectory"].ToString();
        string zipFileName = "EJournalFiles_" + string.Format("{0:ddMMyyyyHHmmss}", DateTime.Now);

        string[] shopIdArr = shopId.Split(',');

        if (shopId != "" && shopId != "-1" && shopIdArr.Length == 1)
        {
            zipFileName = zipFileName + "_ShopID" + shopId;
        }

        refZipFileName = zipFileName;

        ZipForge zip = new ZipForge();

        try
        {
            // Creating Zip file (Instance of ZipForge class)
            zip.FileName = dirPath + zipFileName + ".zip";
            zip.EncryptionAlgorithm = ComponentAce.Compression.Archiver.EncryptionAlgorithm.Aes128;
            zip.Options.Recurse = false;
            zip.OpenArchive(FileMode.Create);
            zip.BaseDir = dirPath;

            if (shopId != "" && shopId != "-1" && shopIdArr.Length == 1)
            {
                zip.AddFiles(dirPath + folderName);
            }
            else
            {
                zip.AddFiles(dirPath + folderName);
            }
        }
        catch (Exception x)
        {
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
        }
        finally
        {
            zip.CloseArchive();
        }
    }

    /// <summary>
    /// Looks up the lowercased extension under HKEY_CLASSES_ROOT and returns its "Content Type"
    /// value when present; otherwise, or for a null or empty extension, returns
    /// "application/octetstream". For example, ".ZIP" is looked up as ".zip".
    /// </summary>
    public static string MimeType(string Extension)
    {
        string mime = "application/octetstream";

        if (string.IsNullOrEmpty(Extension)) { return mime; }

        string ext = Extension.ToLower();

        Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(ext);
        if (rk != null && rk.GetValue("Content Type") != null) { mime = rk.GetValue("Content Type").ToString(); }

        return mime;
    }

    /// <summary>
    /// Streams the named zip from ExchangeDirectory as an attachment with its length; a missing
    /// file sends nothing, and the page then renders normally. Response.End stops the request by
    /// raising ThreadAbortException. The catch writes the label, but that exception is raised again
    /// at the end of the catch block, so the request still ends.
    /// </summary>
    protected void downloadFile(string zipFileName)
    {
        string filepath = WebConfigurationManager.AppSettings["ExchangeDirectory"].ToString() + zipFileName + ".zip";

        try
        {
            if (File.Exists(filepath))
            {
                FileInfo objFile = new FileInfo(filepath);

                Response.ClearContent();
                Response.ContentType = MimeType(Path.GetExtension(filepath));
                Response.AddHeader("Content-Disposition", string.Format("attachment; filename = {0}", Path.GetFileName(filepath)));
                // "F0" writes the byte count as plain digits with no decimals.
                Response.AddHeader("Content-Length", objFile.Length.ToString("F0"));

                Response.TransmitFile(filepath);
                // Nothing after this line runs for the request.
                Response.End();
            }
        }
        catch (System.Threading.ThreadAbortException x)
        {
            lbShowTb.Text = x.Message + " : " + x.StackTrace;
        }
    }

    /// <summary>
    /// Runs on the link's postback: zips EJournalFiles for the shopId in the current query string,
    /// then streams the archive. zipFileName is filled through ref, so both calls use the same
    /// timestamped name.
    /// </summary>
    protected void linkDownload_Click(object sender, EventArgs e)
    {
        string path = "EJournalFiles";
        string zipFileName = "";
        string shopId = "";
        string reGenDate = null;


        // Without a shopId in the query string it stays "", which createZIPFile treats as all
        // shops.
        if (Request.QueryString.Get("shopId") != null) { shopId = cleanIdList(Request.QueryString.Get("shopId")); }
        if (!string.IsNullOrEmpty(Request.QueryString.Get("reGenDate"))) { reGenDate = Request.QueryString.Get("reGenDate"); }

        Convert.ToDateTime(reGenDate);

        createZIPFile(path, ref zipFileName, shopId);

        downloadFile(zipFileName);
    }
}
