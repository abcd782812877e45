using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Aoc;

namespace Solvelin.Ace.Excel
{
    /// <summary>
    /// M2kFormula class 
    /// * handle the conversion of M2k/Trade1 formula into Ace formula
    /// * The convertor is using ini files - see M2kFormula c-tor, and ReadIni.cs
    /// * For m2kdde2mf.dat file there is a special syntax that convert m2k/Trade1 excel file
    ///   into formula that look like that  ie mv("item",100) into another formula
    ///   that call ACE({0},100)
    ///   You can still use the older DDE sytax
    /// </summary>
	public class M2kFormula
	{
        const string NOT_IN_USE = "NOT_IN_USE_";
        /// <summary>
        /// Constant text that is not referenced by any of the shown conversion steps.
        /// </summary>
        const string ConstToRemove = "המתן מיבא נתונים";

        // map form m2k field from m2k2acef.xml  No need to worry it is using the Trade1 m2trf.xml and t12acef.xml
        private static Dictionary<string, AFieldInfo> m_FldM2k2Ace;

        // map form Trade1 field from t12acef.xml 
        private static Dictionary<string, AFieldInfo> m_FldT12Ace;

        private Regex m_RegexDde;
        private Regex m_RegexHot;
        private Regex m_RegexHotToDel;
        private Regex m_RegexRtd;
        /// <summary>
        /// Keyed by the numeric link index found in "[n]!" references of 2007 formulas; only used
        /// when m_Is2007 is true.
        /// </summary>
        private SortedList<int, DdeInfo> m_DdeInfo;
        private bool m_Is2007;
        private ExcelFileType m_Type;
        private CellInfo m_CurrCell;       
		
        /// <summary>
        /// C-tor
        /// </summary>
        public M2kFormula(bool is2007,SortedList<int, DdeInfo> DdeLinks,ExcelFileType type)
		{            
            m_Is2007        = is2007;
            m_Type          = type;
            m_DdeInfo       = DdeLinks;

            // init m2k2acef and Trade1 Dde map
            if (m_FldM2k2Ace == null)
            {
                m_FldM2k2Ace = new Dictionary<string, AFieldInfo>();
                string path = Environment.CurrentDirectory;

                // load static ini file
                ReadIni.FromXmlFile(Path.Combine(path , "m2k2acef.xml"), m_FldM2k2Ace);

                // load special m2k/trade1 dde expression ini file.
                ReadIni.FromDdeFile(Path.Combine(path, "m2kdde2mf.dat"), m_FldM2k2Ace);

                // load trade1 /Ace
                m_FldT12Ace = new Dictionary<string, AFieldInfo>();
                // Trade1 fields get their own map and are only consulted when the m2k map has no
                // entry.
                ReadIni.FromXmlFile(Path.Combine(path, "t12acef.xml"), m_FldT12Ace);
            }                  
		}

        /// <summary>
        /// Lookup is case-insensitive because the maps store lowercase keys. On success the ref
        /// argument is replaced by the Ace name; on failure it is left unchanged and null is
        /// returned.
        /// </summary>
        public AFieldInfo GetAceField(ref string field)
        {
            string name = field.ToLower();
            AFieldInfo fldInfo;

            // handle the m2k field
            if (!m_FldM2k2Ace.TryGetValue(name, out fldInfo))
            {
                // handle the Trade1 field
                if (!m_FldT12Ace.TryGetValue(name, out fldInfo))
                {
                    Logger.WriteInfo("Bad ini files: no Ace name to field " + name);
                    return null;
                }
            }

            field = fldInfo.Name;           

            // A purely numeric Ace name is still returned and used, only logged.
            if (Regex.IsMatch(field,@"^\d+$"))
            {
                Logger.WriteInfo("Bad ini files: no Ace name to field " + field);
            }

            return fldInfo;
        }

        /// <summary>
        /// GetAceField4Formula - handle rtd formula
        /// </summary>
        /// <param name="field"> field name or Excel row,col value</param>
        /// <returns></returns>
        public AFieldInfo GetAceField4Formula(ref string field)
        {
            //check if the parameter is a number ie $A$3/100   
            //just save the referenced field
            Match match = Regex.Match(field, @"^\s*\$*([A-Za-z]+)\$*(\d+)\s*$");
            if (match.Success)
            {
                if (m_CurrCell.RefToM2kField == null)
                    m_CurrCell.RefToM2kField = new List<string>();
                m_CurrCell.RefToM2kField.Add(match.Groups[1].Value + match.Groups[2].Value);

                return null;
            }

            // check if the field is in ""   ie "Volatility"
            field += ((rx)@"^\s*\""(.*)\""" / "$1");

            AFieldInfo fldInfo = GetAceField(ref field);
            field = string.Format("\"{0}\"", field);

            return fldInfo;            
        }

        /// <summary>
        /// ReplaceFormula - convert m2k excel formula into Ace formula
        /// </summary>
        /// <param name="cellInfo">cell with the m2k formula</param>
        /// <returns>true if the formula was replaced</returns>
        public bool ReplaceFormula(CellInfo cellInfo,out string err)
        {
            try
            {
                err = null;
                m_CurrCell  = cellInfo; // for later use 
                string formula = m_CurrCell.Formula;
                StringBuilder sb = new StringBuilder();                
                                
                // Each pass converts the first recognised pattern and continues on the remainder;
                // the loop stops when nothing matches or the remainder is empty, and the untouched
                // tail is appended afterwards.
                while (formula != string.Empty)
                {
                    //=======================================
                    // check for dde patterns - for 2002/2003 version - not in use anymore - Megama|MIvzak
                    // for 2007 [1]FieldItemX format
                    //=======================================
                    if (m_RegexDde == null)
                    {
                        if (m_Is2007)
                        {
                            m_RegexDde = new Regex(@"\[(\d+)\]!", RegexOptions.IgnoreCase);
                        }
                        else
                        {
                            m_RegexDde = new Regex(@"(megama|mivzak)\|(\w+)\!", RegexOptions.IgnoreCase);
                        }
                    }

                    Match match = m_RegexDde.Match(formula);
                    if (match.Success)
                    {
                        DdeInfo ddeInfo = null;
                        if (m_Is2007)
                        {
                            // handle 2007 version
                            int linkIndex = int.Parse(match.Groups[1].Value);

                            // A link index missing from the workbook's link table fails the whole
                            // cell rather than leaving a partly converted formula.
                            if (m_DdeInfo == null || !m_DdeInfo.TryGetValue(linkIndex, out ddeInfo) || ddeInfo == null)
                            {
                                err = "Dde links not exists: " + formula;
                                return false;
                            }
                        }
                        else
                        {
                            // create ddeInfo for Mivzak or megama
                            ddeInfo = new DdeInfo(match.Groups[1].Value, match.Groups[2].Value, null);
                        }

                        // Links to the global or upds_no topics are dropped entirely: the cell
                        // formula is cleared and reported as replaced.
                        if (Regex.IsMatch(ddeInfo.Topic, "(global|upds_no)", RegexOptions.IgnoreCase))
                        {
                            cellInfo.Formula = null;
                            return true;
                        }

                        sb.Append(match.Result("$`"));
                        string after = match.Result("$'");
                        string ret;

                        if (!ConvertDdeExpression(ref after, ddeInfo, out ret))
                        {
                            err = ret;
                            return false;
                        }

                        sb.Append(ret);

                        //continue with the rest of the formula
                        formula = after;
                    }
                    else
                    {
                        // m2k pattern of ms()  m2v()
                        if (m_RegexHot == null)
                        {
                            // Matches mv/ms calls with four arguments; no argument may contain a
                            // comma, so nested calls with commas are not converted.
                            m_RegexHot = new Regex(@"(mv|ms)\([^,]*,(?<item>[^,]+),(?<field>[^,]+),[^,]*\)", RegexOptions.IgnoreCase);
                        }
                        match = m_RegexHot.Match(formula);
                        if (match.Success)
                        {
                            string item  = match.Groups["item"].Value;
                            string field = match.Groups["field"].Value;
                            sb.Append(match.Result("$`"));

                            // If field is empty here the match is skipped but formula is not
                            // advanced.
                            if (!string.IsNullOrEmpty(field))
                            {
                                AFieldInfo fldInfo = GetAceField4Formula(ref field);
                                // exp ACE(
                                sb.AppendFormat("ACE({0},{1})", item, field);
                                formula = match.Result("$'");

                                // For fields marked DivBy100 the Ace value is already scaled, so a
                                // following /100 or /100.00, optionally after a closing bracket,
                                // is removed.
                                if (fldInfo != null && fldInfo.DivBy100)
                                {
                                    //remove devide  /100                               
                                    formula = Regex.Replace(formula, @"^(\)?)/100(\.0+)?", "$1");
                                }
                            }
                           
                        }
                        else
                        {
                            // functions that are not in use anymore
                            if (m_RegexHotToDel == null)
                            {
                                // Obsolete functions are kept but prefixed so they no longer call
                                // the old function.
                                m_RegexHotToDel = new Regex(@"(supd|mvlast|mconn)\(.+\)", RegexOptions.IgnoreCase);
                            }
                            match = m_RegexHotToDel.Match(formula);
                            if (match.Success)
                            {
                                sb.Append(match.Result("$`"));
                                sb.Append(NOT_IN_USE);    // mark as not in use
                                sb.Append(match.Groups[0]);
                                formula = match.Result("$'");
                            }
                            else
                            {   
                                // RTD Expressions !!! 
                                /*=RTD("gtoXL","ta.tase.9999810","UPD_5")*/
                                if (m_RegexRtd == null)
                                {
                                    // The pattern is anchored to the end, so the RTD call must be
                                    // the last thing in the formula; the third group takes
                                    // everything up to the final bracket.
                                    m_RegexRtd = new Regex(@"rtd\s*\(\s*[""']gto[""'],([^,]*),([^,]*),(.*)\)\s*$", RegexOptions.IgnoreCase);
                                }
                                match = m_RegexRtd.Match(formula);
                                if (!match.Success)
                                    break;
                                string sid = match.Groups[1].Value;
                                string subItem = match.Groups[2].Value;
                                string field = match.Groups[3].Value;

                                sb.Append(match.Result("$`"));
                                string cont = match.Result("$'");

                                // really concert Rtd excel function into Ace function 
                                sb.Append(ConvertRtd(sid, subItem, field));

                                formula = cont;
                            }
                        }
                    }
                }

                if (formula != string.Empty)
                {
                    sb.Append(formula);
                }

                // remove external  ()
                formula = sb.ToString();
                // Removes one pair of outer brackets, e.g. (ACE(5,"last")) becomes ACE(5,"last"),
                // only when they match each other, so (a)*(b) is kept.
                formula = Regex.Replace(formula, @"^\(((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!)))\)$", "$1");

                // in Excel file there is bugI skip it
                if (cellInfo.Formula.Equals(formula))
                {
                    return false;   // not formula
                }

                if (formula == string.Empty)
                {
                    formula = null;
                }

                cellInfo.Formula = formula;

                //save it
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a bad int.Parse of a link index, is reported through
                // err instead of propagating.
                err = ex.Message;

                return false;
            }
        
        }

        string ConvertRtd(string server, string topic1, string topic2)
        {
            // Excel form of =RTD("gtoXL",""ta.tase.60000015","UPD_5")
            //         code  =Ace(60000015, "UPD_5")
            string item = topic1;
            // Reduces a ta.tase.N topic to the bare number N; other items are passed through
            // unchanged.
            if (item == (rx)(rx_i)@"^\s*""?ta\.tase\.(\d+)""?$")
            {
                item = rx.D1;
            }

            string field = topic2;
            GetAceField4Formula(ref field);

            return string.Format("ACE({0},{1})", item, field);
        }

        bool ConvertDdeExpression(ref string after, DdeInfo ddeInfo,out string ret)
        {
            /// step 1 - get item and field   ie 
            /// 'Last 2'    ==> field= "Last " item=2
            //  'Basis 101' ==> field= "Basis " item=101
            //  'VWAP 101'             
            //  'MktDepthL 1'         

            //  CloseA1     ==> field= Close item=A1
            //  cotr1       ==> field= cotr item=1
            //  Lastx1      ==> field= Last item=x1

            //remove Excel const
            after = after.Replace("_xlbgnm.", "");

            // case of *_xlbgnm.BestAskPri 50013         
            Match match = Regex.Match(after, @"^'(?<field>[\w_]+)\s+(?<item>\d+)'");
            if (!match.Success)
            {
                match = Regex.Match(after, @"^(?<field>[\w_]*[a-zA-Z])(?<item>\d+)");
                if (!match.Success)
                {
                    ret = "Unknown dde expression in " + after;
                    return false;
                }
            }

            string item  = match.Groups["item"].Value;
            string field = match.Groups["field"].Value;
            after = match.Result("$'");

            if (string.IsNullOrEmpty(item) || string.IsNullOrEmpty(field))
            {
                ret = "Unknown dde - bad item or field in [{0}] " + after;
                return false;
            }

            // The return value of a cell-reference field is null, so no /100 removal happens for
            // it.
            AFieldInfo fldInfo = GetAceField4Formula(ref field);
            if (fldInfo != null && fldInfo.DivBy100)
            {
                after = Regex.Replace(after, @"^(\)?)/100(\.0+)?", "$1");
            }
            ret =  string.Format("ACE({0},{1})", item, field);

            return true;
        }
	}



}
