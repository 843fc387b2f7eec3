using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net.Mail;

namespace InsproDataAccess
{
    /// <summary>
    /// Each call opens and disposes its own connection, so an instance keeps no connection between
    /// calls.
    /// </summary>
    public class DataAccess
    {
        /// <summary>
        /// This is read when the instance is built. Without a "DataAccess" connection string,
        /// construction throws a NullReferenceException.
        /// </summary>
        string connectionString = ConfigurationManager.ConnectionStrings["DataAccess"].ConnectionString;

        // The first column of the first row as a string, or "0" when the query gives no row.
        public string GetFunction(string sql)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            using (SqlCommand cmd = new SqlCommand(sql, con))
            {
                con.Open();
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // A stored "0" looks the same as no row. A NULL in the first column comes back
                    // as an empty string, not "0".
                    return dr.Read() ? Convert.ToString(dr[0]) : "0";
                }
            }
        }

        public int update_method_wo_parameter(string sql, string type)
        {
            return update_method_with_parameter(sql, new Dictionary<string, string>(), type);
        }

        public int update_method_with_parameter(string sql, Dictionary<string, string> parameters, string type)
        {
            using (SqlConnection con = new SqlConnection(connectionString))
            using (SqlCommand cmd = Command(sql, parameters, type, con))
            {
                con.Open();
                // This is the number of rows affected, or -1 for a batch of CREATE or ALTER
                // statements only.
                return cmd.ExecuteNonQuery();
            }
        }

        public DataSet select_method_with_parameter(string sql, Dictionary<string, string> parameters, string type)
        {
            DataSet ds = new DataSet();
            using (SqlConnection con = new SqlConnection(connectionString))
            {
                // Fill opens and closes the still-closed connection itself, so no Open call is
                // needed here.
                new SqlDataAdapter(Command(sql, parameters, type, con)).Fill(ds);
            }
            return ds;
        }

        SqlCommand Command(string sql, Dictionary<string, string> parameters, string type, SqlConnection con)
        {
            SqlCommand cmd = new SqlCommand(sql, con);
            // The match is case-insensitive, so "text" works as well as "Text". A name outside
            // CommandType throws ArgumentException.
            cmd.CommandType = (CommandType)Enum.Parse(typeof(CommandType), type, true);
            foreach (KeyValuePair<string, string> p in parameters)
            {
                // Every value is sent as a string, and the server converts it where a column or
                // parameter needs another type.
                cmd.Parameters.AddWithValue(p.Key, p.Value);
            }
            return cmd;
        }

        // Mails the exception to the address in Web.config. A mail that can't be sent is dropped,
        // so that the caller's own error still reaches the page.
        public void sendErrorMail(Exception ex, string collegeCode, string pageName)
        {
            try
            {
                using (MailMessage mail = new MailMessage())
                using (SmtpClient smtp = new SmtpClient())
                {
                    // If ErrorMailTo is not set, this throws, and the catch below drops the mail.
                    mail.To.Add(ConfigurationManager.AppSettings["ErrorMailTo"]);
                    mail.Subject = "Error in " + pageName + " (college " + collegeCode + ")";
                    mail.Body = ex.ToString();
                    smtp.Send(mail);
                }
            }
            catch
            {
            }
        }
    }
}
