// Stand-in for the COM library of the DHCP server service, a Windows service that is not had
// here. It builds the instrument list from a lease table: the text file named by the environment
// variable WDHCP_LEASES, one instrument a line, "address,name,shortname,id,serialnumber,version".
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace WDHCPServerSvcLib
{
    public class EthernetScanClass
    {
        public string GetFullInstrumentList()
        {
            string[] leases = File.ReadAllLines(Environment.GetEnvironmentVariable("WDHCP_LEASES"));

            StringBuilder xml = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            using (XmlWriter writer = XmlWriter.Create(xml, settings))
            {
                writer.WriteStartElement("Instruments");
                foreach (string lease in leases)
                {
                    if (lease.Trim() == String.Empty)
                        continue;

                    string[] fields = lease.Split(',');
                    writer.WriteStartElement("Instrument");
                    writer.WriteElementString("Address", fields[0].Trim());
                    writer.WriteElementString("Name", fields[1].Trim());
                    writer.WriteElementString("ShortName", fields[2].Trim());
                    writer.WriteElementString("ID", fields[3].Trim());
                    writer.WriteElementString("SerialNumber", fields[4].Trim());
                    writer.WriteElementString("Version", fields[5].Trim());
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            return xml.ToString();
        }
    }
}
