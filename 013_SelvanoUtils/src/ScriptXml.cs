/*
 * Loads an XML script file and encrypts the text of each scripts/script element in memory. It then
 * saves the document into an output folder under the input's file name. Callers run read, then
 * encrypt, then write. EncryptScript reports failure by setting the caller's document reference to
 * null, so check for null before writing.
 */
using System;
using System.IO;
using System.Xml;

namespace Selvano.Utils
{
    public class ScriptXml
    {
        public static XmlDocument ReadXmlScriptFile(string fileName)
        {
            Log.WriteLogEntry(string.Format("Reading script file: " + fileName));
            // The whole file is read and parsed here with no catch, so read or parse errors reach
            // the caller.
            string txt = File.ReadAllText(fileName);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(txt);

            return doc;
        }

        /// <summary>
        /// Encrypts scripts in the given document.
        /// </summary>
        public static void EncryptScript(ref XmlDocument xmlDoc)
        {
            try
            {
                // The path is relative to the document node, so the root element must be named
                // scripts.
                XmlNodeList nodes = xmlDoc.SelectNodes("scripts/script");
                if (nodes == null)
                {
                    Log.WriteLogEntry(string.Format("Invalid script file. 'scripts'-tag not found."), ErrorCode.Error);
                    xmlDoc = null;
                    return;
                }
                Log.WriteLogEntry(string.Format("Number of scripts in file: " + nodes.Count), ErrorCode.Success);
                foreach (XmlNode oneNode in nodes)
                {
                    // One script element without children stops the run and discards the document,
                    // even if earlier scripts were already encrypted in memory.
                    if (!oneNode.HasChildNodes)
                    {
                        Log.WriteLogEntry("Invalid script file. 'scripts/script'-tag does not have child node.", ErrorCode.Error);
                        xmlDoc = null;
                        return;
                    }
                    else
                    {
                        // Only the first child is encrypted. For <script>code</script> that is the
                        // text node, and any further children are left unchanged.
                        XmlNode xNode = oneNode.FirstChild;
                        if (xNode == null)
                        {
                            Log.WriteLogEntry("Invalid script file. 'scripts/script'-tag does not have text node.", ErrorCode.Error);
                            xmlDoc = null;
                            return;
                        }
                        string plainScript = xNode.InnerText;
                        string encryptedScript = ScriptCrypto.EncryptScript(plainScript);
                        xNode.InnerText = encryptedScript;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and turned into the same null signal.
                Log.WriteLogEntryForException(ex, ErrorCode.Error);
                xmlDoc = null;
            }
        }

        /// <summary>
        /// Writes contents of xmldocument into the given file.
        /// </summary>
        public static bool WriteXmlScript(string fileName, string outputFolderName, XmlDocument xmlDoc)
        {
            if (Path.GetFileName(fileName) == null)
            {
                Log.WriteLogEntry(string.Format("Filename not found in '" + fileName + "."), ErrorCode.FatalError);
                return false;
            }
            // Only the file name part of the input path is kept. For example, "in/a.xml" with
            // folder "out" gives "out/a.xml".
            string file = Path.Combine(outputFolderName, Path.GetFileName(fileName) ?? "NOTPOSSIBLE");
            if (File.Exists(file))
            {
                Log.WriteLogEntry(string.Format("Overwrite file '" + file + "'."), ErrorCode.Warning);
            }
            else
            {
                Log.WriteLogEntry(string.Format("Write script file: " + file));
            }
            // An existing file is overwritten; the earlier branch only logs a warning.
            xmlDoc.Save(file);
            return true;
        }
    }
}
