/*
 * Finds which control raised a postback and which grid row it sits in, and records per-module
 * patch dates in an IPatchStatus table. GetPostBackControl finds the control, rowIndxClicked turns
 * its UniqueID into a row number, and savePatchDates creates the table if it is absent before
 * writing one row per module.
 */
#region Using
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
#endregion
using System.Data.SqlClient;
using System.Collections.Generic;

public partial class i_patch_master : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState
{
    #region Event-Control Tracking

    /// <summary>
    /// Returns null when neither the posted event source nor any form key names a Button found on
    /// the page.
    /// </summary>
    public static Control GetPostBackControl(Page page)
    {
        Control postbackControlInstance = null;
        string postbackControlName = page.Request.Params.Get(postEventSourceID);
        if (postbackControlName != null && postbackControlName != string.Empty)
        {
            postbackControlInstance = page.FindControl(postbackControlName);
        }
        else
        {
            // Button controls post their own name as a form key rather than through the
            // event-source field, so the first form key that resolves to a Button is taken as the
            // sender.
            foreach (string item in page.Request.Form)
            {
                Control c = page.FindControl(item);
                if (c is System.Web.UI.WebControls.Button)
                {
                    postbackControlInstance = c;
                    break;
                }
            }
        }
        return postbackControlInstance;
    }

    /// <summary>
    /// Example: a UniqueID of "ctl00$Main$grid$ctl05$btn" gives segment "ctl05", then 5, then 3. A
    /// null control or fewer than four segments returns -1, while a segment that does not parse
    /// gives 0 and so returns -2.
    /// </summary>
    public int rowIndxClicked()
    {
        int rowIndex = -1;

        try
        {
            Control ctl = GetPostBackControl(this.Page);
            string[] ctlID = ctl.UniqueID.Split('$');
            string rowV = ctlID[3].Replace("ctl", "");
            int.TryParse(rowV, out rowIndex);
            rowIndex = rowIndex - 2;
        }
        catch
        {
            rowIndex = -1;
        }

        return rowIndex;
    }

    #endregion

    public void savePatchDates()
    {
        try
        {
            string qry = string.Empty;
            string chkTableExist = string.Empty; 
            chkTableExist = d2.GetFunction("SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES where TABLE_NAME='IPatchStatus'");
            // A result of "0" is taken to mean no such table exists; otherwise qry stays empty and
            // no create statement runs.
            if (chkTableExist == "0")
            {
                qry = " CREATE TABLE IPatchStatus (ModuleName nvarchar(20),UpdatedDesc nvarchar(300),UpdatedDate Datetime,ClientUpdatedDate datetime)";
            }
            if (qry != "")
            {
                d2.update_method_wo_parameter(qry, "Text");
            }

            Dictionary<string, string> hashvalue = new Dictionary<string, string>();
            hashvalue.Add("Academic", "06/28/2017");
            hashvalue.Add("Finance", "03/04/2017");
            hashvalue.Add("Inventory", "03/04/2017");
            hashvalue.Add("Hostel", "09/13/2017");
            hashvalue.Add("FeedBack", "03/18/2017");
            hashvalue.Add("Request", "07/12/2017");
            hashvalue.Add("Library", "03/04/2017");
            hashvalue.Add("SMS", "03/04/2017");
            hashvalue.Add("COE", "03/13/2017");
            hashvalue.Add("Question", "03/04/2017");
            hashvalue.Add("HR", "03/17/2017");
            hashvalue.Add("Transport", "06/26/2017");
            hashvalue.Add("Security", "03/04/2017");
            string Keyh, Valueh, insQ;
            foreach (KeyValuePair<string, string> itemh in hashvalue)
            {
                Keyh = itemh.Key;
                Valueh = itemh.Value;
                // Updating when the module row exists and inserting otherwise keeps one row per
                // ModuleName across repeated calls; UpdatedDate is the only column written besides
                // ModuleName.
                insQ = "if exists (select * from IPatchStatus where ModuleName='" + Keyh + "') update IPatchStatus set UpdatedDate='" + Valueh + "' where ModuleName='" + Keyh + "' else insert into IPatchStatus (ModuleName,UpdatedDate) values('" + Keyh + "','" + Valueh + "') ";
                d2.update_method_wo_parameter(insQ, "Text");
            }
        }
        catch(Exception ex)
        {
            // An exception skips every module after the one that failed.
            d2.sendErrorMail(ex, "13", "i_patch_master");
        }
    }
}
