/*
 * Fills a dictionary with field mappings, keyed by the lowercase source field name, from an XML
 * file, an embedded XML resource, or a text file of "key@@@value" lines. The XML sources are
 * loaded into an XmlDocument and walked by ReadXmlStream, and text files are parsed line by line
 * by ReadTextStream; both add to the same caller-owned dictionary, so several files can be loaded
 * into it in turn. When a new entry's target name is already a key, that key's AFieldInfo object
 * is reused, so several keys can share one instance. A missing file is logged and returns false,
 * while parse failures are rethrown as a plain Exception that carries the file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Aoc;

namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// Simple file reading class
    /// </summary>
    public class ReadIni
    {
        /// <param name="fileName">xml file path + name</param>
        public static bool FromXmlFile(string fileName, Dictionary<string, AFieldInfo> dic)
        {
            // A missing file is reported by a false return rather than an exception.
            if (!File.Exists(fileName))
            {
                Logger.WriteError("Bad or missing dde file {0}", fileName);
                return false;
            }

            XmlDocument doc = new XmlDocument();
            // With no resolver, Load does not fetch external DTDs or entities that the file refers
            // to.
            doc.XmlResolver = null;
            try
            {
                doc.Load(fileName);

                ReadXmlStream(doc, dic);

                return true;
            }
            catch (Exception ex)
            {
                // Every failure, including a bad DivBy100 value in ReadXmlStream, is wrapped in a
                // new Exception that keeps only the original message.
                throw new Exception("Bad xml file " + fileName + ": " + ex.Message);
            }
        }


        public static void FromXmlResource(string resourceName, Dictionary<string, AFieldInfo> dic)
        {
            // A null stream means there is no resource with that name, so nothing is loaded and
            // nothing is logged.
            Stream stream = LoadFromResource(resourceName);
            if (stream == null)
            {
                return;
            }

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                using (stream)
                    doc.Load(stream);

                ReadXmlStream(doc, dic);
            }
            catch (Exception ex)
            {
                throw new Exception("Bad xml file " + resourceName + ": " + ex.Message);
            }
        }

        /// <param name="fileName">dat file path + name</param>
        public static bool FromDdeFile(string fileName, Dictionary<string, AFieldInfo> dic)
        {
            try
            {
                if (!File.Exists(fileName))
                {
                    Logger.WriteError("Bad or missing dde file {0}", fileName);
                    return false;
                }

                using (StreamReader streamReader = new StreamReader(fileName))
                {
                    ReadTextStream(streamReader, dic);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw new Exception("Bad dat file " + fileName + ": " + ex.Message);
            }
        }


        static Stream LoadFromResource(string resourceShortName)
        {
            // Short names get the namespace prefix, so "t12acef.xml" is looked up as
            // "Solvelin.Ace.Excel.t12acef.xml".
            string resourceName = "Solvelin.Ace.Excel." + resourceShortName;
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetCallingAssembly();
                if (assembly == null)
                {
                    throw new NullReferenceException("assembly");
                }

                return assembly.GetManifestResourceStream(resourceName);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to load resource " + resourceName + ". " + ex.Message);
            }
        }
        static void ReadXmlStream(XmlDocument doc, Dictionary<string, AFieldInfo> dic)
        {
            // Only direct children of the root named "Field" are read, and each one needs m2k and
            // ace attributes.
            XmlNodeList fieldNodeList = doc.DocumentElement.SelectNodes("Field");
            foreach (XmlNode node in fieldNodeList)
            {
                //field name is always in lowercase
                string m2kField = node.Attributes["m2k"]?.Value.ToLower();

                AFieldInfo fldInfo = new AFieldInfo();
                // The ?. operator turns a missing attribute into a null name, which the check
                // below logs instead of throwing.
                fldInfo.Name       = node.Attributes["ace"]?.Value.ToLower();

                XmlNode divBy100Node = node.Attributes.GetNamedItem("DivBy100");
                if (divBy100Node != null)
                {
                    // bool.Parse accepts only "true" or "false" in any case; other text throws and
                    // stops the whole load.
                    fldInfo.DivBy100 = bool.Parse(divBy100Node.Value);
                }

                if (string.IsNullOrEmpty(m2kField) || string.IsNullOrEmpty(fldInfo.Name))
                {
                    Logger.WriteError("Bad element - Key or Ace attribute cannot be null - ignore [{0}]", node.InnerXml);
                }
                else if (dic.ContainsKey(m2kField))
                {
                    // The first element with a given key is kept and later duplicates are skipped.
                    Logger.WriteError("Bad element - key [{0}] exist more the once.", m2kField);
                }
                else
                {
                    // in case the Name already exist - use the same reference            
                    if(dic.ContainsKey(fldInfo.Name))
                    {
                        // For example, if an earlier element added key "last" and this element has
                        // ace="last", the new key points to that same object, so the earlier Name
                        // and DivBy100 apply and this element's DivBy100 is dropped.
                        fldInfo = dic[fldInfo.Name];
                    }
                    dic.Add(m2kField, fldInfo);
                }
            }
        }
        static void ReadTextStream(StreamReader streamReader, Dictionary<string, AFieldInfo> dic)
        {
            if (streamReader == null)
            {
                return;
            }

            // The greedy first group splits at the last "@@@", so "a@@@b@@@c" gives key "a@@@b"
            // and value "c"; lines without "@@@" are skipped.
            Regex regex = new Regex(@"^(.+)@@@(.+)$");
            string line;

            while ((line = streamReader.ReadLine()) != null)
            {
                string trimmedLine = line.Trim();
                // Lines starting with "#" after trimming are comments, and blank lines fail the
                // regex.
                if (!trimmedLine.StartsWith("#"))
                {
                    // key and val
                    Match match = regex.Match(trimmedLine);
                    if (match.Success)
                    {
                        //field name is always in lowercase
                        string m2kField  = match.Groups[1].Value.ToLower();
                        AFieldInfo fldInfo = new AFieldInfo();
                        // The value is not lowercased here, unlike the XML path, so it keeps its
                        // case as written.
                        fldInfo.Name       = match.Groups[2].Value;

                        if (string.IsNullOrEmpty(m2kField) || string.IsNullOrEmpty(fldInfo.Name))
                        {
                            throw new Exception(string.Format("Bad  line {0} : key or val are missing", line));
                        }

                        if (dic.ContainsKey(m2kField))
                        {
                            // A duplicate throws here rather than being skipped, so one bad line
                            // stops the load, but entries added before it stay in the dictionary.
                            throw new Exception(string.Format("Key [{0}] exist more the once.",m2kField));
                        }
                        // in case the Name already exist - use the same reference 
                        if (dic.ContainsKey(fldInfo.Name))
                        {
                            // Keys are lowercase, so a value with uppercase letters never matches
                            // an existing key and gets its own object.
                            fldInfo = dic[fldInfo.Name];
                        }
                        dic.Add(m2kField, fldInfo);
                    }                  
                }
            }
        }
    }
}
