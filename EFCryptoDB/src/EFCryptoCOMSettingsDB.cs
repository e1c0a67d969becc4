/*
 * Keeps three SQLite files: serial-port settings, transport settings, and one row of seven text
 * columns. The create method runs from EFCryptoDBLib's static constructor. It makes each missing
 * file with its table and one default row, so the read and update methods always work on that
 * single row. Each read copies the row into a static object owned by EFCryptoDBLib and returns
 * that same object, so all callers share it and the next read overwrites it. Every failure is
 * logged and rethrown as EFCryptoException with code 700.
 */
using System;
using System.Data.SQLite;
using EFUtilities;
using System.IO;

namespace EFCryptoDB
{
    class EFCryptoCOMSettingsDB
    {

        /// <summary>
        /// Each file keeps one open and close pair per call; Open on a connection that is already
        /// open throws, so every method closes its connection in finally, on failure as well.
        /// </summary>
        internal static SQLiteConnection CCDBBaseConnection = new SQLiteConnection("Data Source=C:\\Melnovia\\Databases\\EFCryptoSetttings.db3;Version=3;");
        internal static SQLiteConnection CCDBInfoConnection = new SQLiteConnection("Data Source=C:\\Melnovia\\Databases\\EFCrypto.db3;Version=3;");
        internal static SQLiteConnection CCDBTransportConnection = new SQLiteConnection("Data Source=C:\\Melnovia\\Databases\\EFTransportSetting.db3;Version=3;");
        internal static EFCryptoCOMSettingsDBM.EFCryptoCOMSettings efCryptoDBSettings = new EFCryptoCOMSettingsDBM.EFCryptoCOMSettings();
        /// <summary>
        /// The query text and command are static and shared by every method. Each method sets both
        /// before running them, so nothing from an earlier call is reused.
        /// </summary>
        static internal string sqlQuery;
        internal static SQLiteCommand sqlCommand;

        /// <summary>
        /// Checks the three files one by one and makes only those that are missing, leaving
        /// existing files and their rows untouched. A missing transport file is therefore created
        /// even when the other two already exist.
        /// </summary>
        internal void EFCryptoCOMSettingsDBCreate()
        {
            // Holds the path of the file the current block made, so finally can remove it if a
            // later step throws. It is assigned inside the CreateFile call, before the file
            // exists, and reset to null only after all three blocks succeed.
            string created = null;
            try
            {
                // CreateFile only makes an empty file; the table and its one default row are added
                // next, and a failure between them deletes the file again (finally), so the next
                // start creates it afresh.
                if (!File.Exists("C:\\Melnovia\\Databases\\EFCryptoSetttings.db3")) {
                    SQLiteConnection.CreateFile(created = "C:\\Melnovia\\Databases\\EFCryptoSetttings.db3");
                    CCDBBaseConnection.Open();
                    sqlQuery = "CREATE TABLE IF NOT EXISTS EFCryptoCOMSettings(EFCryptoCOMTimeout INT, EFCryptoCOMBaudRate INT, EFCryptoCOMPort INT)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBBaseConnection);
                    sqlCommand.ExecuteNonQuery();
                    // A fresh EFCryptoCOMSettings supplies its initializer values, so a new file
                    // starts with timeout 10000, baud rate 9600 and port 1. Changing those
                    // initializers changes what new files get.
                    EFCryptoCOMSettingsDBM.EFCryptoCOMSettings defaultSettings = new EFCryptoCOMSettingsDBM.EFCryptoCOMSettings();
                    sqlQuery = @"INSERT INTO EFCryptoCOMSettings (EFCryptoCOMTimeout, EFCryptoCOMBaudRate, EFCryptoCOMPort)  
                                                          VALUES(@EFCryptoCOMTimeout, @EFCryptoCOMBaudRate, @EFCryptoCOMPort)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBBaseConnection);
                    sqlCommand.Parameters.AddWithValue("@EFCryptoCOMTimeout", defaultSettings.EFCryptoCOMTimeout);
                    sqlCommand.Parameters.AddWithValue("@EFCryptoCOMBaudRate", defaultSettings.EFCryptoCOMBaudRate);
                    sqlCommand.Parameters.AddWithValue("@EFCryptoCOMPort", defaultSettings.EFCryptoCOMPort);
                    sqlCommand.ExecuteNonQuery();
                    CCDBBaseConnection.Close();
                }
                // The transport defaults are written here as literals (empty key, port 1408), not
                // taken from EFTransportSettings; they match its initializers only because both
                // spell the same values.
                if (!File.Exists("C:\\Melnovia\\Databases\\EFTransportSetting.db3"))
                {
                    SQLiteConnection.CreateFile(created = "C:\\Melnovia\\Databases\\EFTransportSetting.db3");
                    CCDBTransportConnection.Open();
                    sqlQuery = "CREATE TABLE IF NOT EXISTS EFTransportSettings(EFTransportKey TEXT, EFTransportPort INT)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBTransportConnection);
                    sqlCommand.ExecuteNonQuery();
                    sqlQuery = @"INSERT INTO EFTransportSettings (EFTransportKey, EFTransportPort)  
                                                          VALUES(@EFTransportKey, @EFTransportPort)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBTransportConnection);
                    sqlCommand.Parameters.AddWithValue("@EFTransportKey", "");
                    sqlCommand.Parameters.AddWithValue("@EFTransportPort", 1408);
                    sqlCommand.ExecuteNonQuery();
                    CCDBTransportConnection.Close();
                }
                // The info row starts with all seven columns as empty strings rather than NULL, so
                // reads return empty text until EFCryptoInfoUpdate stores values.
                if (!File.Exists("C:\\Melnovia\\Databases\\EFCrypto.db3"))
                {
                    SQLiteConnection.CreateFile(created = "C:\\Melnovia\\Databases\\EFCrypto.db3");
                    CCDBInfoConnection.Open();
                    sqlQuery = @"CREATE TABLE IF NOT EXISTS EFCryptoInfo(securityModuleCertificate TEXT, symmetricKeyReceiptDocuments TEXT, 
                        symmetricKeyReceiptDocumentsSignature TEXT, symmetricKeyFiscalPreOrderDocument TEXT,
                        symmetricKeyFiscalPreOrderDocumentSignature TEXT, settings TEXT, settingsSignature TEXT)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBInfoConnection);
                    sqlCommand.ExecuteNonQuery();

                    sqlQuery = @"INSERT INTO EFCryptoInfo(securityModuleCertificate, symmetricKeyReceiptDocuments, symmetricKeyReceiptDocumentsSignature,
                                symmetricKeyFiscalPreOrderDocument, symmetricKeyFiscalPreOrderDocumentSignature, settings, settingsSignature) 
                                                          VALUES(@securityModuleCertificate, @symmetricKeyReceiptDocuments, @symmetricKeyReceiptDocumentsSignature,
                                @symmetricKeyFiscalPreOrderDocument, @symmetricKeyFiscalPreOrderDocumentSignature, @settings, @settingsSignature)";
                    sqlCommand = new SQLiteCommand(sqlQuery, CCDBInfoConnection);
                    sqlCommand.Parameters.AddWithValue("@securityModuleCertificate", "");
                    sqlCommand.Parameters.AddWithValue("@symmetricKeyReceiptDocuments", "");
                    sqlCommand.Parameters.AddWithValue("@symmetricKeyReceiptDocumentsSignature", "");
                    sqlCommand.Parameters.AddWithValue("@symmetricKeyFiscalPreOrderDocument", "");
                    sqlCommand.Parameters.AddWithValue("@symmetricKeyFiscalPreOrderDocumentSignature", "");
                    sqlCommand.Parameters.AddWithValue("@settings", "");
                    sqlCommand.Parameters.AddWithValue("@settingsSignature", "");
                    // Only the query text is logged; the parameter values are bound separately and
                    // do not appear in it.
                    EFLogger.log.Error(sqlQuery);
                    sqlCommand.ExecuteNonQuery();
                    CCDBInfoConnection.Close();
                }
                // Reached only when every block succeeded; clearing the path keeps finally from
                // deleting a completed file, and File.Exists returns false for null, so no delete
                // happens.
                created = null;
            }
            catch (SQLiteException e)
            {
                // SQLite errors also log the provider's error code. Both branches rethrow as
                // EFCryptoException 700 carrying only the message, so callers see one code for
                // every failure and the original exception object is not passed on.
                EFLogger.log.Error("EFCryptoCOMSettingsDBCreate error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBCreate error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                // All three are closed because any block may have thrown while its own connection
                // was open.
                CCDBBaseConnection.Close();
                CCDBTransportConnection.Close();
                CCDBInfoConnection.Close();
                // Only the path held in created is removed. For example, on a first start with all
                // files missing, if the info INSERT throws, created holds the EFCrypto.db3 path
                // and that file is deleted. The two files made earlier in the call stay, so the
                // next start recreates only the info file.
                if (File.Exists(created))
                    File.Delete(created);
            }
        }

        /// <summary>
        /// Copies the COM settings row into EFCryptoDBLib.efCryptoCOMSettings and returns that
        /// shared object, not a copy, so a caller changing its fields changes what every other
        /// holder sees. On an empty table the object keeps its previous values.
        /// </summary>
        internal EFCryptoCOMSettingsDBM.EFCryptoCOMSettings EFCryptoCOMSettingsDBRead()
        {
            try
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBRead");
                CCDBBaseConnection.Open();
                // ORDER BY port DESC LIMIT 1 picks the row with the highest port. Create inserts
                // one row and updates change every row, so the table normally holds just that row.
                sqlQuery = @"SELECT * FROM EFCryptoCOMSettings ORDER BY EFCryptoCOMPort DESC LIMIT 1";
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBBaseConnection);
                SQLiteDataReader dataRead = sqlCommand.ExecuteReader();
                // HasRows guards the Read call; with no row nothing is copied and the shared
                // object is still returned.
                if (dataRead.HasRows)
                {
                    using (dataRead)
                    {
                        dataRead.Read();
                        EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMTimeout = Convert.ToInt32(dataRead["EFCryptoCOMTimeout"]);
                        EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMBaudRate = Convert.ToInt32(dataRead["EFCryptoCOMBaudRate"]);
                        EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMPort = Convert.ToInt32(dataRead["EFCryptoCOMPort"]);
                    }
                }
                Console.WriteLine("DB COM" + EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMPort.ToString());
                CCDBBaseConnection.Close();
                return EFCryptoDBLib.efCryptoCOMSettings;
            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBRead error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBRead error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBBaseConnection.Close();
            }
        }

        /// <summary>
        /// Same pattern as the COM read, for the transport file. The key and port are copied into
        /// EFCryptoDBLib.efTransportSettings, and that shared object is returned.
        /// </summary>
        internal EFCryptoCOMSettingsDBM.EFTransportSettings EFTransportSettingsDBRead()
        {
            try
            {
                EFLogger.log.Error("EFTransportSettingsDBRead");
                CCDBTransportConnection.Open();
                sqlQuery = @"SELECT * FROM EFTransportSettings ORDER BY EFTransportPort DESC LIMIT 1";
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBTransportConnection);
                SQLiteDataReader dataRead = sqlCommand.ExecuteReader();
                if (dataRead.HasRows)
                {
                    using (dataRead)
                    {
                        dataRead.Read();
                        // A NULL key column comes back as DBNull, whose ToString is an empty
                        // string, so the key is never set to null here.
                        EFCryptoDBLib.efTransportSettings.EFTransportKey = dataRead["EFTransportKey"].ToString();
                        EFCryptoDBLib.efTransportSettings.EFTransportPort = Convert.ToInt32(dataRead["EFTransportPort"]);
                    }
                }
                Console.WriteLine("DB COM" + EFCryptoDBLib.efCryptoCOMSettings.EFCryptoCOMPort.ToString());
                CCDBTransportConnection.Close();
                return EFCryptoDBLib.efTransportSettings;
            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFTransportSettingsDBRead error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFTransportSettingsDBRead error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBTransportConnection.Close();
            }
        }

        /// <summary>
        /// Writes both transport values to every row of the table. A null key is stored as an empty
        /// string, the same as the default row, so this method never stores NULL.
        /// </summary>
        public void EFTransportSettingsDBUpdate(EFCryptoCOMSettingsDBM.EFTransportSettings transportSettting)
        {
            try
            {
                CCDBTransportConnection.Open();
                // With no WHERE clause the update targets every row, which relies on create having
                // inserted exactly one. On an empty table it changes nothing and raises no error.
                sqlQuery = "UPDATE EFTransportSettings SET EFTransportKey=@EFTransportKey,EFTransportPort=@EFTransportPort";
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBTransportConnection);
                sqlCommand.Parameters.AddWithValue("@EFTransportKey", transportSettting.EFTransportKey ?? "");
                sqlCommand.Parameters.AddWithValue("@EFTransportPort", transportSettting.EFTransportPort);
                sqlCommand.ExecuteNonQuery();
                CCDBTransportConnection.Close();

            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFTransportSettingsDBUpdate error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFTransportSettingsDBUpdate error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBTransportConnection.Close();
            }
        }

        /// <summary>
        /// Same single-row update for the COM settings; the three integers are stored as given and
        /// nothing here checks them. The passed object is not kept:
        /// EFCryptoDBLib.efCryptoCOMSettings changes only on the next read.
        /// </summary>
        public void EFCryptoCOMSettingsDBUpdate(EFCryptoCOMSettingsDBM.EFCryptoCOMSettings settting)
        {
            try
            {
                CCDBBaseConnection.Open();
                sqlQuery = "UPDATE EFCryptoCOMSettings SET EFCryptoCOMTimeout=@EFCryptoCOMTimeout,EFCryptoCOMBaudRate=@EFCryptoCOMBaudRate,EFCryptoCOMPort=@EFCryptoCOMPort";
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBBaseConnection);
                sqlCommand.Parameters.AddWithValue("@EFCryptoCOMTimeout", settting.EFCryptoCOMTimeout);
                sqlCommand.Parameters.AddWithValue("@EFCryptoCOMBaudRate", settting.EFCryptoCOMBaudRate);
                sqlCommand.Parameters.AddWithValue("@EFCryptoCOMPort", settting.EFCryptoCOMPort);
                sqlCommand.ExecuteNonQuery();
                CCDBBaseConnection.Close();

            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBUpdate error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFCryptoCOMSettingsDBUpdate error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBBaseConnection.Close();
            }
        }

        /// <summary>
        /// Copies the seven text columns of the info row into EFCryptoDBLib.efCryptoinfo and
        /// returns that shared object. With no row its fields keep their earlier values, which
        /// start as null because EFCryptoInfo has no initializers.
        /// </summary>
        internal EFCryptoCOMSettingsDBM.EFCryptoInfo EFCryptoInfoDBRead()
        {
            try
            {
                EFLogger.log.Error("EFCryptoInfoDBRead");
                CCDBInfoConnection.Open();
                // Ordering by symmetricKeyReceiptDocuments DESC picks the row whose text in that
                // column sorts last; with the single row from create it is that row.
                sqlQuery = @"SELECT * FROM EFCryptoInfo ORDER BY symmetricKeyReceiptDocuments DESC LIMIT 1";
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBInfoConnection);
                SQLiteDataReader dataRead = sqlCommand.ExecuteReader();
                if (dataRead.HasRows)
                {
                    using (dataRead)
                    {
                        dataRead.Read();
                        // Convert.ToString turns a NULL column into an empty string, so after a
                        // successful read none of these fields is null.
                        EFCryptoDBLib.efCryptoinfo.securityModuleCertificate = Convert.ToString(dataRead["securityModuleCertificate"]);
                        EFCryptoDBLib.efCryptoinfo.symmetricKeyReceiptDocuments = Convert.ToString(dataRead["symmetricKeyReceiptDocuments"]);
                        EFCryptoDBLib.efCryptoinfo.symmetricKeyReceiptDocumentsSignature = Convert.ToString(dataRead["symmetricKeyReceiptDocumentsSignature"]);
                        EFCryptoDBLib.efCryptoinfo.symmetricKeyFiscalPreOrderDocument = Convert.ToString(dataRead["symmetricKeyFiscalPreOrderDocument"]);
                        EFCryptoDBLib.efCryptoinfo.symmetricKeyFiscalPreOrderDocumentSignature = Convert.ToString(dataRead["symmetricKeyFiscalPreOrderDocumentSignature"]);
                        EFCryptoDBLib.efCryptoinfo.settings = Convert.ToString(dataRead["settings"]);
                        EFCryptoDBLib.efCryptoinfo.settingsSignature = Convert.ToString(dataRead["settingsSignature"]);
                    }
                }
                CCDBInfoConnection.Close();
                return EFCryptoDBLib.efCryptoinfo;
            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFCryptoInfoDBRead error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFCryptoInfoDBRead error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBInfoConnection.Close();
            }
        }
        /// <summary>
        /// Overwrites all seven columns of every row in one statement, and any null field of info
        /// is stored as an empty string. One call cannot change a single column alone: pass the
        /// full set, for example the object returned by EFCryptoInfoDBRead with the wanted fields
        /// changed.
        /// </summary>
        internal void EFCryptoInfoUpdate(EFCryptoCOMSettingsDBM.EFCryptoInfo info)
        {
            try
            {
                EFLogger.log.Error("EFCryptoInfoUpdate");
                CCDBInfoConnection.Open();
                sqlQuery = "UPDATE EFCryptoInfo SET securityModuleCertificate=@securityModuleCertificate,symmetricKeyReceiptDocuments=@symmetricKeyReceiptDocuments" +
                    ",symmetricKeyReceiptDocumentsSignature=@symmetricKeyReceiptDocumentsSignature,symmetricKeyFiscalPreOrderDocument=@symmetricKeyFiscalPreOrderDocument" +
                    ",symmetricKeyFiscalPreOrderDocumentSignature=@symmetricKeyFiscalPreOrderDocumentSignature,settings=@settings,settingsSignature=@settingsSignature";
                EFLogger.log.Error(sqlQuery);
                sqlCommand = new SQLiteCommand(sqlQuery, CCDBInfoConnection);
                sqlCommand.Parameters.AddWithValue("@securityModuleCertificate", info.securityModuleCertificate ?? "");
                sqlCommand.Parameters.AddWithValue("@symmetricKeyReceiptDocuments", info.symmetricKeyReceiptDocuments ?? "");
                sqlCommand.Parameters.AddWithValue("@symmetricKeyReceiptDocumentsSignature", info.symmetricKeyReceiptDocumentsSignature ?? "");
                sqlCommand.Parameters.AddWithValue("@symmetricKeyFiscalPreOrderDocument", info.symmetricKeyFiscalPreOrderDocument ?? "");
                sqlCommand.Parameters.AddWithValue("@symmetricKeyFiscalPreOrderDocumentSignature", info.symmetricKeyFiscalPreOrderDocumentSignature ?? "");
                sqlCommand.Parameters.AddWithValue("@settings", info.settings ?? "");
                sqlCommand.Parameters.AddWithValue("@settingsSignature", info.settingsSignature ?? "");
                sqlCommand.ExecuteNonQuery();
                CCDBInfoConnection.Close();
            }
            catch (SQLiteException e)
            {
                EFLogger.log.Error("EFCryptoInfoUpdate error: {0}, {1}", e.ErrorCode, e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            catch (Exception e)
            {
                EFLogger.log.Error("EFCryptoInfoUpdate error: {0}", e.Message);
                throw new EFCryptoExceptions.EFCryptoException(700, e.Message);
            }
            finally
            {
                CCDBInfoConnection.Close();
            }
        }
    }
}
