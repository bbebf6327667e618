/*
 * Keeps the program's settings in one XML file under the common application data folder. The file
 * is loaded once into a static XmlDocument and rewritten after every change. The root
 * configuration element holds one child element per section, and each section holds add elements
 * whose key and value attributes carry the settings. The Read and Write methods create the
 * document on first use, find or create the section with SelectNode, and then look up, add or
 * update the key, with typed reads converting the stored text. Two properties and
 * GetConnectionString assemble connection strings from stored sections, filling in defaults for
 * missing keys.
 */
namespace DBConvert
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml;

    public class LocalSettings
    {
        /// <summary>
        /// xmlDoc is assigned before LoadFromConfig runs. The InitializeXmlDoc call inside
        /// LoadFromConfig then finds it set and returns instead of recursing, and later calls do
        /// nothing.
        /// </summary>
        private static void InitializeXmlDoc()
        {
            if (xmlDoc == null)
            {
                xmlDoc = new XmlDocument();
                LoadFromConfig(XmlDocumentName);
            }
        }

        /// <summary>
        /// Folder to store all setting files
        /// </summary>
        public static string RootFolder
        {
            // This is a fixed subfolder of the machine-wide application data folder, so all users
            // of the machine share one settings file.
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Harbor Metrics Co\\DBConvert");
            }
        }

        public static string XmlDocumentName
        {
            get { return Path.Combine(RootFolder, "LocalSettings.config"); }
        }

        /// <summary>
        /// rootNode is cleared first and is set only when the file loads and has a configuration
        /// element. It stays null when the file is missing, lacks that element, or cannot be read
        /// and no backup helps. In that case the document is rebuilt empty and saved, replacing
        /// whatever file was at the main path.
        /// </summary>
        public static void LoadFromConfig(string fileName)
        {
            try
            {
                rootNode = null;
                if (!Directory.Exists(RootFolder))
                {
                    // The folder is created here so that the later SaveConfig calls have somewhere
                    // to write.
                    Directory.CreateDirectory(RootFolder);
                }
                InitializeXmlDoc();
                if (File.Exists(fileName))
                {
                    xmlDoc.Load(fileName);
                    rootNode = xmlDoc.SelectSingleNode("configuration");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                // The backup sits beside the settings file with the extension changed:
                // LocalSettings.config becomes LocalSettings.backup. A loaded backup is saved over
                // the main file at once. A backup that fails too is not tried again.
                var backupFile = Path.ChangeExtension(XmlDocumentName, ".backup");
                if (File.Exists(backupFile) && fileName != backupFile)
                {
                    LoadFromConfig(backupFile);
                    SaveConfig();
                }
            }

            try
            {
                if (rootNode == null)
                {
                    // RemoveAll drops any partly loaded content before the empty document is
                    // built.
                    xmlDoc.RemoveAll();
                    XmlDeclaration xmldecl = xmlDoc.CreateXmlDeclaration("1.0", "utf-8", null);
                    rootNode = xmlDoc.CreateElement("configuration");
                    // DocumentElement is null at this point, so InsertBefore puts the declaration
                    // at the end of the empty document, and the configuration element is appended
                    // after it.
                    xmlDoc.InsertBefore(xmldecl, xmlDoc.DocumentElement);
                    xmlDoc.AppendChild(rootNode);
                    SaveConfig();
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Always writes to the main settings path, whichever file was loaded. Before the document
        /// exists it does nothing.
        /// </summary>
        public static void SaveConfig()
        {
            if (xmlDoc != null)
            {
                xmlDoc.Save(XmlDocumentName);
            }
        }

        /// <summary>
        /// The element is created by the shared document so that it can be appended under any of
        /// its nodes, which means xmlDoc must already exist.
        /// </summary>
        public static XmlNode CreateNode(XmlNode parentNode, string nodeName)
        {
            XmlNode newNode = xmlDoc.CreateElement(nodeName);
            parentNode.AppendChild(newNode);
            return newNode;
        }

        /// <summary>
        /// Walks a slash-separated path one element at a time, creating each missing element, so
        /// even reading a setting adds its section to the document. That section reaches disk at
        /// the next save. For A/B, child A is found or created under the parent, then B under A. A
        /// null parent or an empty path gives null, and so does a path ending in a slash, whose
        /// last part is empty.
        /// </summary>
        public static XmlNode SelectNode(XmlNode parentNode, string path)
        {
            if (parentNode == null)
            {
                return null;
            }
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }

            XmlNode result = null;
            var index = path.IndexOf('/');
            if (index > 0)
            {
                var first = path.Substring(0, index);
                var last = path.Remove(0, index + 1);
                // Each segment is passed to SelectSingleNode as an XPath expression, so a plain
                // element name selects the first child with that name.
                XmlNode node = parentNode.SelectSingleNode(first);
                if (node == null)
                {
                    node = LocalSettings.CreateNode(parentNode, first);
                }
                result = LocalSettings.SelectNode(node, last);
            }
            else
            {
                result = parentNode.SelectSingleNode(path);
                if (result == null)
                {
                    result = CreateNode(parentNode, path);
                }
            }
            return result;
        }

        /// <summary>
        /// Appends an add element with key and value attributes under the section and saves. An
        /// existing key raises ArgumentException instead of being overwritten, which is why
        /// WriteString checks first.
        /// </summary>
        public static void AddKey(XmlNode parentNode, string strKey, string strValue)
        {
            try
            {
                if (KeyExists(parentNode, strKey))
                {
                    throw new ArgumentException("Key name: <" + strKey + "> already exists in the configuration.");
                }

                XmlNode newChildNode = xmlDoc.CreateNode(XmlNodeType.Element, "add", String.Empty);

                XmlAttribute keyAttribute = xmlDoc.CreateAttribute("key");
                XmlAttribute valueAttribute = xmlDoc.CreateAttribute("value");

                newChildNode.Attributes.Append(keyAttribute);
                newChildNode.Attributes.Append(valueAttribute);

                newChildNode.Attributes["key"].Value = strKey;
                newChildNode.Attributes["value"].Value = strValue;

                parentNode.AppendChild(newChildNode);
                SaveConfig();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// A missing key raises ArgumentNullException. When the key appears more than once, every
        /// matching entry gets the new value.
        /// </summary>
        public static void UpdateKey(XmlNode parentNode, string strKey, string newValue)
        {
            if (!KeyExists(parentNode, strKey))
            {
                throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");
            }

            foreach (XmlNode node in parentNode)
            {
                if (node.Attributes["key"].Value == strKey)
                {
                    node.Attributes["value"].Value = newValue;
                }
            }
            SaveConfig();
        }

        /// <summary>
        /// Removes every entry with the key and then saves. A missing key raises
        /// ArgumentNullException.
        /// </summary>
        public static void DeleteKey(XmlNode parentNode, string strKey)
        {
            if (!KeyExists(parentNode, strKey))
            {
                throw new ArgumentNullException("Key", "<" + strKey + "> does not exist in the configuration. Update failed.");
            }

            // A copy of the children is walked, so removing one does not end the loop early.
            foreach (XmlNode node in parentNode.Cast<XmlNode>().ToList())
            {
                if (node.Attributes["key"].Value == strKey)
                {
                    parentNode.RemoveChild(node);
                }
            }
            SaveConfig();
        }

        /// <summary>
        /// A null section gives false. Every child of the section is expected to carry a key
        /// attribute, because each child's key is read.
        /// </summary>
        public static bool KeyExists(XmlNode parentNode, string strKey)
        {
            if (parentNode != null)
            {
                foreach (XmlNode node in parentNode)
                {
                    if (node.Attributes["key"].Value == strKey)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Finds or creates the section named strNode, then updates the key when it is present or
        /// adds it when it is not. This keeps the exceptions of UpdateKey and AddKey from reaching
        /// the caller. Both of those already save, so the file is written twice per call.
        /// </summary>
        public static void WriteString(string strNode, string strKey, string strValue)
        {
            InitializeXmlDoc();
            XmlNode section = LocalSettings.SelectNode(rootNode, strNode);
            if (KeyExists(section, strKey))
            {
                UpdateKey(section, strKey, strValue);
            }
            else
            {
                AddKey(section, strKey, strValue);
            }
            SaveConfig();
        }

        /// <summary>
        /// Returns the value of the first entry with the key, or the default when the key is
        /// absent. A missing section is created in memory along the way.
        /// </summary>
        public static string ReadString(string strNode, string strKey, string strDefaultValue)
        {
            InitializeXmlDoc();
            XmlNode section = LocalSettings.SelectNode(rootNode, strNode);
            if (KeyExists(section, strKey))
            {
                foreach (XmlNode node in section)
                {
                    if (node.Attributes["key"].Value == strKey)
                    {
                        return node.Attributes["value"].Value;
                    }
                }
                return strDefaultValue;
            }
            else
            {
                return strDefaultValue;
            }
        }

        public static void WriteBool(string strNode, string strKey, bool boolValue)
        {
            WriteString(strNode, strKey, Convert.ToString(boolValue));
        }

        /// <summary>
        /// The default passes through ReadString as text, so an absent key returns it unchanged. A
        /// stored value other than True or False makes Convert throw FormatException.
        /// </summary>
        public static bool ReadBool(string strNode, string strKey, bool boolDefaultValue)
        {
            return Convert.ToBoolean(ReadString(strNode, strKey, Convert.ToString(boolDefaultValue)));
        }

        public static void WriteInt(string strNode, string strKey, int intValue)
        {
            WriteString(strNode, strKey, Convert.ToString(intValue));
        }

        /// <summary>
        /// As with ReadBool, a stored value that is not an integer throws FormatException.
        /// ReadInt("x", "y", 5) with nothing stored returns 5.
        /// </summary>
        public static int ReadInt(string strNode, string strKey, int intDefaultValue)
        {
            return Convert.ToInt32(ReadString(strNode, strKey, Convert.ToString(intDefaultValue)));
        }

        public static string QBConnectionString
        {
            get
            {
                int port = ReadInt("QuickBooks", "PORT", 2080);

                string StrConnect = "ApplicationName=\"ScaleSoft\" ";
                var server = ReadString("QuickBooks", "SERVER", "");
                var url = string.Format("http://{0}:{1}", server, port);
                var userName = ReadString("QuickBooks", "USER_NAME", "");
                var password = ReadString("QuickBooks", "PASSWORD", "");
                var companyFile = ReadString("QuickBooks", "COMPANY_FILE", "");

                if (!string.IsNullOrEmpty(server))
                {
                    StrConnect = string.Format("{0} URL=\"{1}\"", StrConnect, url);
                    if (!string.IsNullOrEmpty(userName))
                    {
                        StrConnect = string.Format("{0} User=\"{1}\" Password=\"{2}\"", StrConnect, userName, password);
                    }
                }
                else if (!string.IsNullOrEmpty(companyFile))
                {
                    StrConnect = string.Format("{0} CompanyFile=\"{1}\"", StrConnect, companyFile);
                }
                return StrConnect;
            }
        }

        /// <summary>
        /// Reads the stored folder, falling back to a fixed path under the common documents folder.
        /// The setter stores a value, which is returned instead of the fallback from then on.
        /// </summary>
        public static string DocumentFolder
        {
            get
            {
                string rootFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                    "Harbor Metrics Co\\ScaleSoft .NET\\Version 1.5");
                return ReadString("Documents", "Folder", rootFolder);
            }

            set
            {
                WriteString("Documents", "Folder", value);
            }
        }

        #region Database

        /// <summary>
        /// Reads the DATABASE section and builds a connection string for provider 0, a file
        /// database, or provider 1, a server database. Any other stored provider throws. Missing
        /// keys fall back to the defaults shown, and an empty stored name falls back to the default
        /// name.
        /// </summary>
        public static string GetConnectionString()
        {
            string result = string.Empty;

            int provider = ReadInt("DATABASE", "PROVIDER", 0);
            int port = ReadInt("DATABASE", "PORT", 0);
            string server = ReadString("DATABASE", "SERVER", "");
            string user = ReadString("DATABASE", "USER", "");
            string password = ReadString("DATABASE", "PASSWORD", "");
            string database = ReadString("DATABASE", "NAME", "SCALESOFT_NET15");
            string param = ReadString("DATABASE", "PARAMETERS", string.Empty);

            if (string.IsNullOrEmpty(database))
            {
                database = "SCALESOFT_NET15";
            }

            switch (provider)
            {
                case 0:
                    // A bare name is placed in RootFolder and the extension is forced to .vdb5, so
                    // NAME Sales becomes RootFolder\Sales.vdb5.
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(database)))
                    {
                        database = string.Format("{0}\\{1}", RootFolder, database);
                    }
                    database = Path.ChangeExtension(database, ".vdb5");
                    result = string.Format("{0}Data Source={1}",
                        "XpoProvider=VistaDB5;",
                        database);

                    if (!string.IsNullOrEmpty(password))
                    {
                        // Quoted where the password holds ';', '=' or quotes.
                        StringBuilder withPassword = new StringBuilder(result);
                        DbConnectionStringBuilder.AppendKeyValuePair(withPassword, "Password", password);
                        result = withPassword.ToString();
                    }
                    // Transaction Mode=Ignore is appended unless the text already contains that
                    // setting name.
                    if (result.IndexOf("Transaction Mode") == -1)
                    {
                        result = result + ";Transaction Mode=Ignore";
                    }
                    break;

                case 1:
                    // With server db01, port 1433, name Sales and no user, this yields
                    // Pooling=false;Data Source=db01,1433;Initial Catalog=Sales;Integrated
                    // Security=SSPI. A stored password is ignored when no user is stored.
                    if (port > 0)
                    {
                        server = string.Format("{0},{1}", server, port);
                    }

                    result = string.Format("Pooling=false;Data Source={0};Initial Catalog={1}", server, database);

                    if (string.IsNullOrEmpty(user))
                    {
                        result = string.Format("{0};Integrated Security=SSPI", result);
                    }
                    else
                    {
                        // Quoted where the user or password holds ';', '=' or quotes.
                        StringBuilder withLogin = new StringBuilder(result);
                        DbConnectionStringBuilder.AppendKeyValuePair(withLogin, "User ID", user);
                        DbConnectionStringBuilder.AppendKeyValuePair(withLogin, "Password", password);
                        result = withLogin.ToString();
                    }

                    break;

                default:
                    throw new Exception("Unsupported provider");
            }

            // PARAMETERS text is appended as is after a semicolon, so it can add settings or
            // repeat ones built above.
            if (!string.IsNullOrEmpty(param))
            {
                result = result + ";" + param;
            }

            return result;
        }

        #endregion


        /// <summary>
        /// The shared document, created on first use by InitializeXmlDoc. Every member that creates
        /// nodes needs it to exist.
        /// </summary>
        private static XmlDocument xmlDoc;
        /// <summary>
        /// The configuration element. It is null until LoadFromConfig has loaded or rebuilt the
        /// document.
        /// </summary>
        private static XmlNode rootNode;
    }
}
