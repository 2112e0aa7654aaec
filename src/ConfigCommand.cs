/*
 * Reads and writes three email texts (subject, message body and signature) that are stored inside
 * the xmlData XML column of ConfigurationExt. ReadEmailSettings pulls each element out on the
 * server with the xml value() method. SaveEmailSettings loads the whole stored document, swaps in
 * a fresh EmailSettings element under the Configuration root and writes it back, so the rest of
 * that document survives a save. Each method opens and disposes its own connection.
 */
using System;
using System.Data.SqlClient;
using System.Xml.Linq;
using MELDADEX.APP.Core.Shared;

namespace MELDADEX.APP.DB
{
    /// <summary>
    /// this class is used for read and save email settings.
    /// </summary>
    public class ConfigCommand
    {

        /// <summary>
        /// this method is used for read email settings from database 
        /// </summary>
        /// <returns>EmailSetting object</returns>
        public static EmailSettings ReadEmailSettings()
        {

            using (SqlConnection myConnection =
                new SqlConnection(AppSettings.Database.ConnectionString))
            {
                // Open the connection.
                myConnection.Open();

                // Each value() call takes the first matching node as nvarchar(max). A missing
                // element comes back as NULL, which Convert.ToString turns into an empty string.
                SqlCommand myCommand = new SqlCommand(@"SELECT [configExt].xmlData.value('(Configuration/EmailSettings/Subject)[1]','nvarchar(max)') AS
                [Subject],
                [configExt].xmlData.value('(Configuration/EmailSettings/MessageBody)[1]', 'nvarchar(max)') AS
                [MessageBody],
                [configExt].xmlData.value('(Configuration/EmailSettings/Signature)[1]', 'nvarchar(max)') AS
                [Signature]
                FROM [ConfigurationExt] [configExt]", myConnection);

                // If the table has no rows, the reader yields nothing and the caller gets this
                // object with all three properties still null.
                EmailSettings emailSetting = new EmailSettings();

                using (SqlDataReader myReader = myCommand.ExecuteReader())
                {
                    // Check for values and populate the settings. 
                    if (myReader.Read())
                    {
                        emailSetting.Subject = Convert.ToString(myReader["Subject"]);
                        emailSetting.MessageBody = Convert.ToString(myReader["MessageBody"]);
                        emailSetting.Signature = Convert.ToString(myReader["Signature"]);

                    }
                }

                return emailSetting;
            }
        }
        /// <summary>
        /// This method is used for save email settings to database
        /// </summary>
        /// <param name="emailSettings"></param>
        public static void SaveEmailSettings(EmailSettings emailSettings)
        {
            using (SqlConnection myConnection = new SqlConnection(AppSettings.Database.ConnectionString))
            {
                // Open the connection.
                myConnection.Open();

                var emailSettingXml = new XElement("EmailSettings",
                                                    new XElement("Subject",
                                                    emailSettings.Subject),
                                                    new XElement("MessageBody",
                                                    emailSettings.MessageBody),
                                                    new XElement("Signature",
                                                    emailSettings.Signature));

            
                SqlCommand sqlComnand = new SqlCommand(@"SELECT [xmlData] FROM [ConfigurationExt]", myConnection);
                // ExecuteScalar gives the first column of the first row, or null when the table is
                // empty. Either null or empty text leads to building a new document.
                string strXml = Convert.ToString(sqlComnand.ExecuteScalar());

                if (string.IsNullOrEmpty(strXml))
                {
                    strXml = new XElement("Configuration", emailSettingXml).ToString();
                }
                else
                {
                    XDocument xDocCong = XDocument.Parse(strXml);

                    // The stored text must parse and have a Configuration root, because the
                    // chained Element calls are not null-checked. Removing the old element keeps a
                    // single EmailSettings node; otherwise the read query's [1] would pick the
                    // older one, since Add appends at the end.
                    if (xDocCong.Element("Configuration").Element("EmailSettings") != null)
                    {
                        xDocCong.Element("Configuration").Element("EmailSettings").Remove();
                    }

                    xDocCong.Element("Configuration").Add(emailSettingXml);

                    strXml = xDocCong.ToString();

                }

                sqlComnand.CommandText = @"UPDATE [ConfigurationExt] SET [xmlData]=@xmlData";
                sqlComnand.Parameters.AddWithValue("@xmlData", strXml);
                // A result of 0 means no row was updated, so the table is empty. The same command,
                // still carrying @xmlData, then inserts the first row.
                if (sqlComnand.ExecuteNonQuery() == 0)
                {
                    sqlComnand.CommandText = @"INSERT INTO [ConfigurationExt]([xmlData])Values(@xmlData)";
                    sqlComnand.ExecuteNonQuery();
                }


            }
        }
    }
}
