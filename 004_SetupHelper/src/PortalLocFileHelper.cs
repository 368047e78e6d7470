/*
 * Builds an INI file listing where each of five portals lives, taking the data from an XML
 * locations file when it exists and from fixed folder names otherwise. In the XML case every child
 * of the root is matched on its Context text, and its Location text is appended to that portal's
 * pipe-separated list. Without the XML, each portal gets the path of its subfolder beside where
 * the XML would be, if that folder exists. Both cases end in the same writer step, which emits one
 * section per portal with a PortalLocs key. Convert returns 0 on success and -1 on any exception.
 */
using System;
using System.Xml;
using System.IO;

namespace SetupHelper
{
    public class PortalLocFileHelper
    {
        public static int Convert( string xmlLocFile, string iniLocFile)
        {
            try
            {
                // One accumulator per portal. An empty string means no location yet, which also
                // decides whether the next one needs a leading pipe.
                string customerLocations = "";
                string partnerLocations = "";
                string employeeLocations = "";
                string wirelessLocations = "";
                string valrariaAdminLocations = "";

                if (File.Exists(xmlLocFile))
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(xmlLocFile);

                    // Get our root node
                    XmlElement root = xmlDoc.DocumentElement;
                    // Loop though all the child elements
                    foreach ( XmlElement node  in root.SelectNodes("*"))
                    {
                        // Context is upper-cased, so "ma_customer" and "Ma_Customer" both match. A
                        // child without a Context or Location element throws, and the method
                        // returns -1 before the INI is written. Contexts other than the five
                        // listed are ignored.
                        if (node.SelectSingleNode("Context").InnerText.ToUpper() == "MA_CUSTOMER")
                        {
                            // Example: two MA_CUSTOMER entries with locations D:\Web\C1 and
                            // D:\Web\C2 give "D:\Web\C1|D:\Web\C2". An entry whose Location text
                            // is empty leaves the list empty, so the next entry is stored without
                            // a separator.
                            if (customerLocations == "")
                                customerLocations = node.SelectSingleNode("Location").InnerText;
                            else
                                customerLocations += "|" + node.SelectSingleNode("Location").InnerText;
                        }

                        if (node.SelectSingleNode("Context").InnerText.ToUpper() == "MA_PARTNER")
                        {
                            if (partnerLocations == "")
                                partnerLocations = node.SelectSingleNode("Location").InnerText;
                            else
                                partnerLocations += "|" + node.SelectSingleNode("Location").InnerText;
                        }

                        if (node.SelectSingleNode("Context").InnerText.ToUpper() == "MA_EMPLOYEE")
                        {
                            if (employeeLocations == "")
                                employeeLocations = node.SelectSingleNode("Location").InnerText;
                            else
                                employeeLocations += "|" + node.SelectSingleNode("Location").InnerText;
                        }

                        if (node.SelectSingleNode("Context").InnerText.ToUpper() == "MA_WIRELESS")
                        {
                            if (wirelessLocations == "")
                                wirelessLocations = node.SelectSingleNode("Location").InnerText;
                            else
                                wirelessLocations += "|" + node.SelectSingleNode("Location").InnerText;
                        }

                        if (node.SelectSingleNode("Context").InnerText.ToUpper() == "MA_VALRARIAADMIN")
                        {
                            if (valrariaAdminLocations == "")
                                valrariaAdminLocations = node.SelectSingleNode("Location").InnerText;
                            else
                                valrariaAdminLocations += "|" + node.SelectSingleNode("Location").InnerText;
                        }
                    }
                }
                else
                {
                    // add support of pre-defined folder names
                    string subfolderPath = "";

                    // The fallback looks in the directory that would hold the XML file. For
                    // example, D:\Max\Portals\Loc.xml yields D:\Max\Portals\Employee and so on, so
                    // each portal gets at most one location.
                    string portalsDir = Path.GetDirectoryName(xmlLocFile);

                    subfolderPath = portalsDir + @"\Employee";
                    if (Directory.Exists(subfolderPath))
                        employeeLocations = subfolderPath;
                    
                    subfolderPath = portalsDir + @"\Customer";
                    if (Directory.Exists(subfolderPath))
                        customerLocations = subfolderPath;

                    subfolderPath = portalsDir + @"\Partner";
                    if (Directory.Exists(subfolderPath))
                        partnerLocations = subfolderPath;

                    subfolderPath = portalsDir + @"\Wireless";
                    if (Directory.Exists(subfolderPath))
                        wirelessLocations = subfolderPath;

                    subfolderPath = portalsDir + @"\ValrariaAdmin";
                    if (Directory.Exists(subfolderPath))
                        valrariaAdminLocations = subfolderPath;
                }
                
                Console.WriteLine(customerLocations);

                // StreamWriter replaces any existing INI. All five sections are written in this
                // order even when a list is empty, which gives a bare "PortalLocs=" line.
                using (StreamWriter writer = new StreamWriter(iniLocFile))
                {
                    writer.WriteLine("[Employee]");
                    writer.WriteLine("PortalLocs=" + employeeLocations);
                    writer.WriteLine("[Wireless]");
                    writer.WriteLine("PortalLocs=" + wirelessLocations);
                    writer.WriteLine("[Partner]");
                    writer.WriteLine("PortalLocs=" + partnerLocations);
                    writer.WriteLine("[Customer]");
                    writer.WriteLine("PortalLocs=" + customerLocations);
                    writer.WriteLine("[ValrariaAdmin]");
                    writer.WriteLine("PortalLocs=" + valrariaAdminLocations);
                }

                return 0;
            }
            catch
            {
                // Any failure, from malformed XML to an unwritable INI path, is reported only as
                // -1, with no detail logged.
                return -1;
            }
        }
    }
}
