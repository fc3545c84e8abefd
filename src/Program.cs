/*
 * Console tool that can rewrite its own app.config from a setParam XML file, then runs a remote
 * sanity check and prints each check group's result as a two-column table, returning the outcome
 * as the process exit code. Main parses the options, calls UpdateAppConfig when a file is given,
 * reads the Environment setting, swaps the box-drawing border characters for ASCII when the Go
 * flag is set, and then calls RunSanityCheck. The static exitCode is shared by every step; it
 * starts at Success and is only ever set to Error. PrintHeader, PrintRow and PrintFooter all split
 * tableWidth into the same two column widths, so their lines stay aligned.
 */
using CommandLine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Landenia.Common.DTO;
using Landenia.Common.Managers;
using Landenia.Internal.Contracts.Objects;
using Landenia.Internal.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;

namespace Landenia.OfferService.SanityChecker
{
    /// <summary>
    /// Numeric values that Main returns as the process exit status.
    /// </summary>
    internal enum ExitCode
    {
        Success = 0,
        Error = 1,
    }

    public class Program
    {
        /// <summary>
        /// Shared failure flag: any failed step or failed group sets it to Error, and nothing sets
        /// it back to Success.
        /// </summary>
        private static int exitCode = (int)ExitCode.Success;
        /// <summary>
        /// With 60, the name column is 3 * 60 / 4 = 45 characters and the status column is 60 / 4 =
        /// 15, so each table line is 45 + 15 + 3 border characters = 63 wide.
        /// </summary>
        private static int tableWidth = 60;
        /// <summary>
        /// The border pieces are mutable fields rather than constants so that Main can replace them
        /// with ASCII before anything is printed.
        /// </summary>
        private static string TOP_LEFT_JOINT = "┌";
        private static string TOP_RIGHT_JOINT = "┐";
        private static string BOTTOM_LEFT_JOINT = "└";
        private static string BOTTOM_RIGHT_JOINT = "┘";
        private static string TOP_JOINT = "┬";
        private static string BOTTOM_JOINT = "┴";
        private static string LEFT_JOINT = "├";
        private static string JOINT = "┼";
        private static string RIGHT_JOINT = "┤";
        private static char HORIZONTAL_LINE = '─';
        private static char PADDING = ' ';
        private static string VERTICAL_LINE = "│";

        private static Options options;
        /// <summary>
        /// Set in Main from appSettings and used only in the banner line.
        /// </summary>
        private static string RunningEnvironment;
        /// <summary>
        /// Assigned only by UpdateAppConfig through the Program qualifier, because that method's
        /// local of the same name hides this field.
        /// </summary>
        private static string OfferServiceAddress;
        

        /// <summary>
        /// Gets paramter valus from a setParam generated file.
        /// </summary>
        /// <param name="Resource">The parameter to query for.</param>
        /// <param name="ParameterFile">A handle to an opened setParam file.</param>
        private static string GetValueFromParameterFile(string Resource, XmlDocument ParameterFile)
        {
            string XPath = string.Format("/parameters/setParameter[@name='{0}']", Resource);

            // Only the first node is used when several setParameter entries share a name; Item(0)
            // gives null when there is no match.
            XmlNode ConnectionParameter = ParameterFile.DocumentElement.SelectNodes(XPath).Item(0);
            if (ConnectionParameter == null)
            {
                throw new Exception("setParam Configuration file is missing parameter : " + Resource);
            }
            // A node that has no value attribute gives null here, which is rejected just below like
            // an empty value.
            string ConnectionParameterValue = ConnectionParameter.Attributes["value"]?.Value;
            if (ConnectionParameterValue == null || ConnectionParameterValue == string.Empty)
            {
                throw new Exception("setParam Configuration file is missing required value at parameter : " + Resource);
            }
            return ConnectionParameterValue;

        }

        /// <summary>
        /// Updates the the application configuration file based on the environment parameters found on the provided 
        /// setParam generated file.
        /// </summary>
        /// <param name="setParamFilePath">The path to the setParam generated parameter file.</param>
        private static void UpdateAppConfig(string setParamFilePath)
        {
            // These locals hide the static fields of the same names, and only OfferServiceAddress
            // is copied back to its field.
            string RunningEnvironment = null;
            string OfferServiceAddress = null;

            // A null or empty path and a path to a missing file both raise a FileNotFoundException
            // with no message; Main catches it and prints the path itself.
            if (string.IsNullOrEmpty(setParamFilePath) || (!string.IsNullOrEmpty(setParamFilePath) && !File.Exists(setParamFilePath)))
            {
                throw new FileNotFoundException();
            }

            //Open setParam file
            var parameterFile = new XmlDocument();
            parameterFile.Load(setParamFilePath);

            //open app.config file
            Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);

            try
            {
                RunningEnvironment = GetValueFromParameterFile("Environment", parameterFile);
                OfferServiceAddress = GetValueFromParameterFile("OfferService Endpoint Address", parameterFile);
                Program.OfferServiceAddress = OfferServiceAddress;

                if (config != null)
                {
                    //Save endpoint address and environment name on the app.config file.
                    var xmlDoc = new XmlDocument();
                    xmlDoc.Load(config.FilePath);
                    // The file is edited as raw XML; if either appSettings key is missing,
                    // SelectSingleNode returns null and the NullReferenceException ends up in
                    // Main's general handler.
                    xmlDoc.SelectSingleNode("//appSettings/add[@key='OfferServiceEndpoint']").Attributes["value"].Value = OfferServiceAddress;
                    xmlDoc.SelectSingleNode("//appSettings/add[@key='Environment']").Attributes["value"].Value = RunningEnvironment;
                    xmlDoc.Save(config.FilePath);
                }
            }
            catch
            {
                // Rethrows unchanged, so every failure here reaches Main's handlers.
                throw;
            }
        }

        /// <summary>
        /// Gets credentials from SanityCheckerManager, calls the internal API, and reads
        /// Data.SanityCheckGroupObjects from the raw JSON response; any failure prints a message
        /// and sets exitCode to Error without drawing a table.
        /// </summary>
        public static void RunSanityCheck()
        {
            bool Status = false;
            AuthenticationObject userInformation = new SanityCheckerManager().GetUser(false);


            Hashtable ht = new Hashtable();
            // The only request parameter, asking the service to run every check.
            ht.Add("data[runallchecks]", true);

            List<SanityCheckGroupObject> SanityCheckGroupObjects = new List<SanityCheckGroupObject>();
            try
            {
                Landenia.Internal.Managers.OfferService apiManager = new Landenia.Internal.Managers.OfferService();

                OfferServiceResponseObject response = apiManager.CallRunSanityCheckInternalAPI(userInformation.ApiUser, userInformation.SharedSecret, ht, false);
                JObject jResults = JObject.Parse(response.RawServiceResponse);
                // If Data or SanityCheckGroupObjects is absent from the JSON, the indexing or
                // ToString throws, and the catch below prints that exception's message.
                SanityCheckGroupObjects = JsonConvert.DeserializeObject<List<SanityCheckGroupObject>>(jResults.GetValue("Data")["SanityCheckGroupObjects"].ToString());

                // Reported service errors count as failure even when a list was parsed, and so
                // does an empty list; the throw sends control to the catch below.
                if (response.Errors.Count != 0 || SanityCheckGroupObjects == null || (SanityCheckGroupObjects != null && SanityCheckGroupObjects.Count == 0))
                {
                    Status = false;
                    throw new Exception("An error has occurred while trying to run the sanity check");
                }
                else
                {
                    Status = true;
                }

            }
            catch (Exception ex)
            {
                Status = false;
                Console.WriteLine(ex.Message);
            }
            finally
            {
                // Status is true only when the try block reached its success branch, so the table
                // is drawn only with at least one group.
                if (Status)
                {
                    PrintHeader();
                    foreach (var r in SanityCheckGroupObjects)
                    {
                        IList<string[]> results = new List<string[]>();

                        // A group flagged with Exception makes the whole run exit with Error, but
                        // the remaining rows are still printed.
                        if (!r.Exception)
                        {
                            // Each row holds two cells, the group name with a " check " suffix and
                            // either "Success" or "Failed", and is passed to PrintRow as its
                            // params array.
                            results = new string[][] { new string[] { r.Name + " check ", "Success" } };
                        }
                        else
                        {
                            exitCode = (int)ExitCode.Error;
                            results = new string[][] { new string[] { r.Name + " check ", "Failed" } };
                        }
                        PrintRow(results[0]);
                    }
                    PrintFooter();
                    Console.WriteLine("For more information in case of failure, check the detailed results in the WebAdmin application.");
                }
                else
                {
                    exitCode = (int)ExitCode.Error;
                }
            }

        }

        private static void PrintFooter()
        {
            var sb = new StringBuilder();
            // The bottom border uses the same 45 and 15 splits as the other lines, joined by the
            // bottom joint.
            sb.Append(String.Format("{0}{1}{2}{3}{4}", BOTTOM_LEFT_JOINT, string.Empty.PadLeft((3 * tableWidth / 4), HORIZONTAL_LINE), BOTTOM_JOINT, string.Empty.PadLeft((tableWidth / 4), HORIZONTAL_LINE), BOTTOM_RIGHT_JOINT));
            Console.WriteLine(sb);
        }

        /// <summary>
        /// Prints the top border and the column titles; the separator under the titles is drawn by
        /// the first PrintRow call.
        /// </summary>
        private static void PrintHeader()
        {
            var columns = new string[] { "Services", "Status" };

            var sb = new StringBuilder();
            sb.Append(String.Format("{0}{1}{2}{3}{4}", TOP_LEFT_JOINT, string.Empty.PadLeft((3 * tableWidth / 4), HORIZONTAL_LINE), TOP_JOINT, string.Empty.PadLeft((tableWidth / 4), HORIZONTAL_LINE), TOP_RIGHT_JOINT));
            Console.WriteLine(sb);
            sb.Clear();
            sb.Append(VERTICAL_LINE);
            sb.Append(columns[0]);
            // Pads each title to its column width, for example "Services" (8 characters) gets 45 -
            // 8 = 37 spaces and "Status" (6) gets 15 - 6 = 9.
            sb.Append(string.Empty.PadRight((3 * tableWidth / 4) - columns[0].Length));
            sb.Append(VERTICAL_LINE);
            Console.Write(sb);
            sb.Clear();
            sb.Append(columns[1]);
            sb.Append(string.Empty.PadRight((tableWidth / 4) - columns[1].Length));
            Console.Write(sb);
            Console.WriteLine(VERTICAL_LINE);
        }

        /// <summary>
        /// Every row first prints a separator line, then the name cell and a colored status cell.
        /// </summary>
        private static void PrintRow(params string[] columns)
        {
            var sb = new StringBuilder();

            sb.Append(String.Format("{0}{1}{2}{3}{4}", LEFT_JOINT, string.Empty.PadLeft((3 * tableWidth / 4), HORIZONTAL_LINE), JOINT, string.Empty.PadLeft((tableWidth / 4), HORIZONTAL_LINE), RIGHT_JOINT));
            Console.WriteLine(sb);
            sb.Clear();
            sb.Append(VERTICAL_LINE);
            sb.Append(columns[0]);
            // A group name plus the " check " suffix that is longer than 45 characters gets no
            // padding and pushes the rest of its line to the right.
            sb.Append(string.Empty.PadRight(Math.Max(0, (3 * tableWidth / 4) - columns[0].Length)));
            sb.Append(VERTICAL_LINE);
            Console.Write(sb);
            sb.Clear();
            // Only the exact text "Success" is shown in green; any other value prints the literal
            // "Failed" in red.
            if (columns[1].Equals("Success"))
            {
                Console.ForegroundColor = ConsoleColor.Green;
                sb.Append("Success");
                // "Success" is 7 characters, so it is padded with 15 - 7 = 8 spaces; "Failed"
                // below gets 9.
                sb.Append(string.Empty.PadRight((tableWidth / 4) - columns[1].Length));
                Console.Write(sb);
                // Colors are reset before the closing vertical line so that the borders keep the
                // default console color.
                Console.ResetColor();
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                sb.Append("Failed");
                sb.Append(string.Empty.PadRight((tableWidth / 4) - columns[1].Length));
                Console.Write(sb);
                Console.ResetColor();
            }

            sb.Clear();
            Console.WriteLine(VERTICAL_LINE);

        }


        /// <summary>
        /// The returned exitCode becomes the process exit status: 0 for Success and 1 for Error.
        /// </summary>
        private static int Main(string[] args)
        {
            options = new Options();

            try
            {

                // The lambda form fills in the shared options instance that later steps read.
                Parser.Default.ParseArguments(() => options, args);

                if (options.SetParamFile != null)
                {
                    UpdateAppConfig(options.SetParamFile);
                }

                RunningEnvironment = ConfigurationManager.AppSettings["Environment"];               

                // Each replacement is a single character, like the original, so the column widths
                // and alignment do not change.
                if (options.RunFromGo)
                {
                    TOP_LEFT_JOINT = "-";
                    TOP_RIGHT_JOINT = "-";
                    BOTTOM_LEFT_JOINT = "-";
                    BOTTOM_RIGHT_JOINT = "-";
                    TOP_JOINT = "-";
                    BOTTOM_JOINT = "-";
                    LEFT_JOINT = "-";
                    JOINT = "-";
                    RIGHT_JOINT = "-";
                    HORIZONTAL_LINE = '-';
                    PADDING = ' ';
                    VERTICAL_LINE = "|";
                }

                // Without the run flag no check is made, and Main returns Success unless the
                // config update failed.
                if (options.RunFullSanityCheck)
                {
                    Console.WriteLine("Running full sanity check procedure against " + RunningEnvironment + " environment:");
                    Console.WriteLine("--------------------------------------------------------------");
                    Console.WriteLine(Environment.NewLine);
                    RunSanityCheck();
                }

            }
            catch (FileNotFoundException)
            {
                Console.WriteLine("setParam Configuration file not found in: " + options.SetParamFile);
                exitCode = (int)ExitCode.Error;
            }
            catch (Exception ex) //just catch everything
            {
                Console.WriteLine(ex.Message);
                exitCode = (int)ExitCode.Error;
            }
            
            return exitCode;
        }
    }

    /// <summary>
    /// Command-line switches, bound by the CommandLine library through the Option attributes.
    /// </summary>
    class Options
    {        
        [Option('s', "setParamFile", Required = false, HelpText = "setParamFile file path")]

        /*
         * Location to the setParam file. 
         * If a setParam file is supplied, its parameters will be used to initialise the application configuration, 
         * and override the default behaviour.
        */
        public string SetParamFile { get; set; }


        /// <summary>
        /// Without this switch Main only performs the optional config update.
        /// </summary>
        [Option('r', "run", Required = false, HelpText = "Run the whole sanity check procedure")]

        public bool RunFullSanityCheck { get; set; }

        /// <summary>
        /// Makes Main switch the table borders to plain ASCII characters.
        /// </summary>
        [Option('g', "go", Required = false, HelpText = "Run the sanity check from Go")]
        public bool RunFromGo { get; set; }


        [Option('v', "Verbose", Required = false, HelpText = "Verbose output to help with debugging")]
        public bool Verbose { get; set; }
    } 
}
