/*
 * Writes the machine's drives to an XML file, DriveList.xml beside the executable unless an
 * outfile argument gives another path. Each drive from the helper becomes a drive element under a
 * root stamped with the current time. Any failure prints its message to standard error and sets
 * exit code 1.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using Iris.IfxLite;
using Iris.IfxLite.DiskDriveInfo;

using System.Xml.Linq;
using System.Reflection;

namespace BriroRio
{
    class Program
    {
        static void Main (string[] args)
        {
            CommandLineArgs argGroup = new CommandLineArgs(args);
            String exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            String aoutFile = Path.Combine(exeDir, "DriveList.xml");

            if (argGroup.ContainsKey("outfile"))
            {
                aoutFile = argGroup["outfile"];
            }
            

            try
            {
                IDriveInfo[] aDrives = DiskDriveHelperFactory.Helper.Info.GetDrives();

                // The timestamp attribute takes DateTime.Now, which XAttribute writes in XML
                // date-time form.
                XDocument doc = new XDocument(
                    new XDeclaration("1.0", "UTF-8", "yes")
                    , new XElement("root"
                        , new XAttribute("timestamp", DateTime.Now)
                        )//base Root
                    );

                
                foreach (IDriveInfo driveInfo in aDrives)
                {

                    // Both branches write the same three attributes, and a drive with a UNC alias
                    // also gets unc_alias.
                    if (!driveInfo.HasUncAlias)
                    {
                        doc.Root.Add(
                                new XElement("drive"
                                    , new XAttribute("root_dir", driveInfo.RootDirectory)
                                    , new XAttribute("is_local", driveInfo.IsLocal)
                                    , new XAttribute("type", driveInfo.DriveType)
                                    )
                            );
                    }
                    else
                    {
                        doc.Root.Add(
                                new XElement("drive"
                                    , new XAttribute("root_dir", driveInfo.RootDirectory)
                                    , new XAttribute("is_local", driveInfo.IsLocal)
                                    , new XAttribute("type", driveInfo.DriveType)
                                    , new XAttribute("unc_alias", driveInfo.UncAlias)
                                    )
                            );
                    }
                }

                // An existing file is removed before saving, and an error from either step is
                // handled by the catch below.
                if (File.Exists(aoutFile))
                {
                    File.Delete(aoutFile);
                }

                doc.Save(aoutFile);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                // Main returns void, so the exit code is set through Environment.ExitCode. It
                // stays 0 when the file is written.
                Environment.ExitCode = 1;
            }
            
        }//Main
    }//class Program
}//namespace BriroRio
