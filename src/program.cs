/*
 * Command-line client that packs a folder into a TDP zip archive and talks to a TVP Server over
 * HTTP: it uploads TDP and experience files, and it lists configs, projects and file formats. Main
 * picks a command from the first argument. Every server command gets credentials from the command
 * line, then Windows Credential Manager, then environment variables. It then waits on
 * WaitForStartup, signs in through GetSignInCookies and sends the returned cookies with each later
 * request. Uploads build multipart bodies in memory, and large TDPs go in ranged chunks. The exit
 * code is 0 on success and 1 on failure.
 */
using System;
using System.IO;
using System.Configuration;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Linq;
using CredentialManagement;
using System.Data;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Resources;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace UploadTdpToServer
{
    /// <summary>
    /// Has only static members and holds no state between calls except the entropy bytes. Each
    /// network helper reads HttpTimeoutSeconds, and the chunked upload also reads ChunkSizeBytes,
    /// from the app config on each call rather than caching them.
    /// </summary>
    class Program
    {
        // Entropy is used to better protect encryption of sensitive data in app config.
        // It's quite easy for end users to decrypt this data, but it provides some protection in case
        // someone else has access to their PC and may try to extract these things (from the encrypted data).
        private static byte[] entropy = Encoding.Unicode.GetBytes("ENTROPY_PLACEHOLDER");

        /// <summary>
        /// Parses arguments by position for each command, prints the resolved settings with the
        /// password masked, runs the command and prints timings. It returns 1 early on bad
        /// arguments, missing credentials or a failed TDP build. Otherwise it returns exeResult,
        /// which a command sets to 1 when its worker reports false. The command word is matched
        /// without case. Flag words such as rememberme are found anywhere in args. Values after
        /// /Labels are read by GetArgValues with exact case.
        /// </summary>
        static int Main(string[] args)
        {
            // These locals are shared by all command branches. Each branch fills only the ones it
            // needs and leaves the rest null.
            string expName = null;
            string expDesc = null;
            string expType = null;
            string tdpFile = null;
            int exeResult = 0;
            string config = null;
            string serverUrl = null;
            string userEmail = null;
            string userPassword = null;
            string folder = null;
            string folderType = null;
            string rootFolder = null;
            string manifestXmlFile = null;
            string rootFile = null;
            string saveAsFile = null;

            // Map locally contained resource assemblies into the AppDomain
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // The resolve handler is registered before any helper runs. This lets libraries such
            // as the credential and JSON packages load from embedded resources the first time a
            // method that uses them is called.
            Console.WriteLine("  #########################");
            Console.WriteLine("  # UploadTdpToServer.exe #");
            Console.WriteLine("  #########################");
            Console.WriteLine("  Upload or create a TDP for the TVP Server");
            Console.WriteLine("  #########################################");
            // The build time comes from the linker timestamp in this executable's PE header, read
            // by GetLinkerTime. It is converted to local time and printed with the RFC1123
            // pattern.
            Console.WriteLine("  Build: {0}", GetLinkerTime(Assembly.GetExecutingAssembly()).ToString("R"));
            Console.WriteLine("");

            // Taken before any work, including the WaitForStartup polling, so the Time Taken
            // printed at the end also covers time spent waiting for the server to start.
            DateTime dtStart = DateTime.Now;

            // These start empty rather than null, so the summary printing and the upload calls can
            // read them even when a command has no such arguments.
            string[] reqOutputs = new string[0];

            // A list rather than an array because uploadtdp later appends the renamed property
            // pairs to the /FormData pairs before uploading.
            List<KeyValuePair<string, string>> additionalFormData = new List<KeyValuePair<string, string>>();

            KeyValuePair<string, string>[] props = new KeyValuePair<string, string>[0];

            // Set only when the email and password were typed on the command line. It decides
            // whether the stored-credential lookup is skipped and whether rememberme saves
            // anything.
            bool doLogin = false;
            if ((args.Length > 0) && (args[0].ToLower() == "uploadtdp"))
            {
                //Upload tdp file to server
                //UploadTdpToServer uploadtdp [TDP_FullFilename] [URL] [Email] [Password] <RememberMe>

                if (args.Length >= 4)
                {
                    // There are two positional forms: 'uploadtdp FILE URL FOLDER [ID]' and
                    // 'uploadtdp FILE URL EMAIL PASSWORD [FOLDER [ID]]'. args[3] is first read as
                    // the folder, and the allowed-folder check below decides which form was used.
                    tdpFile = args[1];
                    serverUrl = args[2];
                    folder = args[3];

                    // Provisional: if args[3] is User or Project, args[4] is the user or project
                    // id. When args[3] turns out to be an email, this value is discarded and read
                    // again from args[6].
                    if ((args.Length >= 5) && (string.Compare(folder, "User", true) == 0 || string.Compare(folder, "Project", true) == 0))
                        folderType = args[4];
                    else
                        folderType = null;

                    userEmail = null;
                    userPassword = null;

                    string[] allowedFolders = new string[] { "Self", "Common", "User", "Project" };
                    // If args[3] matches one of the four folder names, ignoring case, no
                    // credentials were given. Anything else is taken as the email, with the
                    // password in args[4] and the folder moved to args[5], or Self when args[5] is
                    // absent. Example: 'uploadtdp a.tdp URL EMAIL PASS Project 42' gives folder
                    // Project and folderType 42.
                    if (!allowedFolders.Any(a => string.Compare(a, folder, true) == 0))
                    {
                        userEmail = args[3];
                        userPassword = args[4];
                        doLogin = true;

                        if (args.Length >= 6)
                            folder = args[5];
                        else
                            folder = "Self";

                        if ((args.Length >= 7) && (string.Compare(folder, "User", true) == 0 || string.Compare(folder, "Project", true) == 0))
                            folderType = args[6];
                        else
                            folderType = null;
                    }

                    // Flag words are found anywhere in args, ignoring case, so their position
                    // among the other arguments does not matter.
                    bool deleteFile = args.Any(a => a.ToLower() == "deletetdp");
                    bool saveLogon = args.Any(a => a.ToLower() == "rememberme");

                    // /Output may be repeated. Each value after it becomes one AdditionalOutput
                    // form field in the upload.
                    reqOutputs = GetArgValues(args, "/Output");

                    // Names and values are paired in the order they appear. For example,
                    // '/FormDataName A /FormDataValue 1 /FormDataName B /FormDataValue 2' gives
                    // A=1 and B=2. If one list is longer, its extra entries are dropped.
                    additionalFormData.AddRange(GetArgValues(args, "/FormDataName", "/FormDataValue"));
                    props = GetArgValues(args, "/PropName", "/PropValue");

                    // Only the first /Config value is used. FirstOrDefault gives null when the
                    // label is absent, and a null config means no Config field is sent.
                    config = GetArgValues(args, "/Config").FirstOrDefault();

                    // Lookup order is Windows Credential Manager keyed by the server URL, then
                    // environment variables. If both fail, the program exits with 1 before it
                    // contacts the server. The server commands below repeat this same block.
                    if (!doLogin)
                    {
                        userEmail = null;
                        userPassword = null;

                        // The lookup uses the exact serverUrl string as the credential target, so
                        // it finds only an entry that rememberme saved under the same URL text.
                        bool loginResult = GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, serverUrl);

                        if (loginResult)
                        {
                            Console.WriteLine("Retrieved credentials from Windows Credential Manager");
                        }
                        else
                        {
                            Console.WriteLine("Failed to retrieve credentials from Windows Credential Manager");
                            Console.WriteLine("  A Generic credential for \"" + serverUrl + "\" was not found");

                            // Both ref values are reassigned here. Each stays null when neither of
                            // its two variable names is set, and the messages below use this to
                            // say which one is missing.
                            loginResult = GetTesLoginFromEnvironVariables(ref userEmail, ref userPassword);
                            if (loginResult)
                            {
                                Console.WriteLine("Retrieved credentials from Environment Variables");
                            }
                            else
                            {
                                Console.WriteLine("Failed to retrieve credentials from Environment Variables");
                                if (userEmail == null)
                                    Console.WriteLine("  Environment variable \"TS_TDP_UserEmail\" or \"TS_DR_UserEmail\" was not found");
                                if (userPassword == null)
                                    Console.WriteLine("  Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found");

                                Console.WriteLine("Could not obtain credentials");
                                return 1;
                            }
                        }
                    }

                    //Wait for server to be ready before continuing
                    WaitForStartup(serverUrl);

                    // WaitForStartup polls every 5 seconds, with no limit on the number of
                    // attempts, until the server root returns 200 from a page outside /Error/.
                    Console.WriteLine("Upload TDP to TVP Server");
                    Console.WriteLine(" TDP Filepath  = " + tdpFile);
                    Console.WriteLine(" Server Url    = " + serverUrl);
                    Console.WriteLine(" User Email    = " + userEmail);
                    // The password is not echoed. A fixed mask is printed, so its length is not
                    // shown either.
                    Console.WriteLine(" User Password = ************");
                    Console.WriteLine(" Folder        = " + folder);
                    if (folderType != null)
                    {
                        if (string.Compare(folder, "user", true) == 0)
                            Console.WriteLine(" User Id       = " + folderType);
                        if (string.Compare(folder, "project", true) == 0)
                            Console.WriteLine(" Project Id    = " + folderType);
                    }

                    Console.WriteLine(" Delete TDP    = " + deleteFile.ToString());
                    if (saveLogon)
                        Console.WriteLine(" Remember me   = " + saveLogon.ToString());

                    if (reqOutputs.Length > 0)
                    {
                        Console.WriteLine(" Requested Outputs:");
                        foreach (var output in reqOutputs)
                            Console.WriteLine("  " + output);
                    }

                    if (additionalFormData.Count > 0)
                    {
                        Console.WriteLine(" FormData:");
                        foreach (var kvp in additionalFormData)
                            Console.WriteLine("  {0} = {1}", kvp.Key, kvp.Value);
                    }

                    if (props.Length > 0)
                    {
                        Console.WriteLine(" Properties:");
                        foreach (var kvp in props)
                            Console.WriteLine("  {0} = {1}", kvp.Key, kvp.Value);
                    }

                    if (config != null)
                    {
                        Console.WriteLine(" Config        = " + config);
                    }
                    Console.WriteLine();

                    // Only credentials typed on the command line are saved. Ones that came from
                    // Credential Manager or the environment are not written back. Saving happens
                    // before sign-in, so it is done even if the upload later fails.
                    if (doLogin && saveLogon)
                    {
                        bool saveResult = SaveTesLoginToWindowsCredentialManagement(userEmail, userPassword, serverUrl);
                        if (saveResult)
                            Console.WriteLine("Saved credentials to Windows Credential Manager");
                        else
                            Console.WriteLine("Failed to save credentials to Windows Credential Manager");
                    }

                    // Set properties
                    var arrAdditionalFormData = new KeyValuePair<string, string>[props.Count()];
                    // Each /PropName-/PropValue pair i becomes two plain form fields, added after
                    // any /FormData fields. Example: if the first pair is '/PropName Quality
                    // /PropValue High', the fields RendererRecommendation_Name_0=Quality and
                    // RendererRecommendation_Value_0=High are added.
                    for (int i = 0; i < props.Count(); i++)
                    {
                        // double up property name and value to avoid name clashes w/ manual form data
                        var pKey = new KeyValuePair<string, string>(String.Format("RendererRecommendation_Name_{0}", i), props[i].Key);
                        var pVal = new KeyValuePair<string, string>(String.Format("RendererRecommendation_Value_{0}", i), props[i].Value);

                        additionalFormData.Add(pKey);
                        additionalFormData.Add(pVal);
                    }

                    // UploadTdpInChunks chooses a single request or a chunked upload from the file
                    // size. It returns false only when the file is missing, sign-in fails or an
                    // exception escapes; an error text from a single request does not make it
                    // false.
                    var uploadResult = UploadTdpInChunks(tdpFile, serverUrl, userEmail, userPassword, folder, folderType, config, reqOutputs, additionalFormData);
                    if (!uploadResult)
                        exeResult = 1;

                    try
                    {
                        // Deletion runs whether or not the upload succeeded. A failure to delete
                        // is only printed and does not change the exit code.
                        if (deleteFile && File.Exists(tdpFile))
                        {
                            File.Delete(tdpFile);
                            Console.WriteLine("Deleted '{0}'", tdpFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error deleting TDP file '{0}':", tdpFile);
                        Console.WriteLine(ex.Message);
                    }
                }
                else
                {
                    // With fewer than four arguments there cannot be a file, a URL and a folder.
                    PrintBadArgsMessage();
                    return 1;
                }
            }
            else if ((args.Length > 0) && (args[0].ToLower() == "uploadexp"))
            {
                //Upload exp file to server
                //UploadTdpToServer uploadexp [EXP_file] [URL] [Email] [Password] <RememberMe>

                string expFilepath = null;


                // Form: 'uploadexp FILE URL [EMAIL PASSWORD] [deleteexp] [rememberme] [/Name v]
                // [/Desc v] [/Type v] [/Output v] [/PropName n /PropValue v]'.
                serverUrl = null;
                userEmail = null;
                userPassword = null;

                if (args.Length >= 3)
                {
                    expFilepath = args[1];
                    serverUrl = args[2];

                    // args[3] and args[4] are taken as email and password only when there are at
                    // least five arguments and neither of them is one of the listed flag words or
                    // labels, compared without case. Example: in 'uploadexp f.exp URL /Name Demo',
                    // args[3] is /Name, so credentials are looked up instead.
                    if ((args.Length >= 5) 
                            && (string.Compare(args[3], "rememberMe", true) != 0) && (string.Compare(args[3], "deleteexp", true) != 0)
                            && (string.Compare(args[3], "/Name", true) != 0) && (string.Compare(args[3], "/Desc", true) != 0) && (string.Compare(args[3], "/Type", true) != 0)
                            && (string.Compare(args[4], "rememberMe", true) != 0) && (string.Compare(args[4], "deleteexp", true) != 0)
                            && (string.Compare(args[4], "/Name", true) != 0) && (string.Compare(args[4], "/Desc", true) != 0) && (string.Compare(args[4], "/Type", true) != 0))
                    {
                        userEmail = args[3];
                        userPassword = args[4];
                        doLogin = true;
                    }

                    bool saveLogon = args.Any(a => a.ToLower() == "rememberme");
                    bool deleteFile = args.Any(a => a.ToLower() == "deleteexp");

                    // Each value is the first one after its label, or null. UploadExp sends no
                    // field for a null value, and the summary does not print it.
                    expName = GetArgValues(args, "/Name").FirstOrDefault();
                    expDesc = GetArgValues(args, "/Desc").FirstOrDefault();
                    expType = GetArgValues(args, "/Type").FirstOrDefault();

                    reqOutputs = GetArgValues(args, "/Output");

                    // Unlike uploadtdp, property pairs go to UploadExp as given and are sent under
                    // their own names as form fields, without the RendererRecommendation renaming.
                    props = GetArgValues(args, "/PropName", "/PropValue");

                    if (!doLogin)
                    {
                        userEmail = null;
                        userPassword = null;

                        bool loginResult = GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, serverUrl);

                        if (loginResult)
                        {
                            Console.WriteLine("Retrieved credentials from Windows Credential Manager");
                        }
                        else
                        {
                            Console.WriteLine("Failed to retrieve credentials from Windows Credential Manager");
                            Console.WriteLine("  A Generic credential for \"" + serverUrl + "\" was not found");

                            loginResult = GetTesLoginFromEnvironVariables(ref userEmail, ref userPassword);
                            if (loginResult)
                            {
                                Console.WriteLine("Retrieved credentials from Environment Variables");
                            }
                            else
                            {
                                Console.WriteLine("Failed to retrieve credentials from Environment Variables");
                                if (userEmail == null)
                                    Console.WriteLine("  Environment variable \"TS_TDP_UserEmail\" or \"TS_DR_UserEmail\" was not found");
                                if (userPassword == null)
                                    Console.WriteLine("  Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found");

                                Console.WriteLine("Could not obtain credentials");
                                return 1;
                            }
                        }
                    }

                    //Wait for server to be ready before continuing
                    WaitForStartup(serverUrl);

                    Console.WriteLine("Upload Experience to TVP Server");
                    Console.WriteLine(" Exp Filepath  = " + expFilepath);
                    Console.WriteLine(" Server Url    = " + serverUrl);
                    Console.WriteLine(" User Email    = " + userEmail);
                    Console.WriteLine(" User Password = ************");
                    Console.WriteLine(" Delete Exp    = " + deleteFile.ToString());
                    if (saveLogon)
                        Console.WriteLine(" Remember me   = " + saveLogon.ToString());

                    if (expName != null)
                        Console.WriteLine("Exp Name       = " + expName);
                    if (expDesc != null)
                        Console.WriteLine("Exp Desc       = " + expDesc);
                    if (expType != null)
                        Console.WriteLine("Exp Type       = " + expType);

                    if (reqOutputs.Length > 0)
                    {
                        Console.WriteLine(" Requested Outputs:");
                        foreach (var output in reqOutputs)
                            Console.WriteLine("  " + output);
                    }

                    if (props.Length > 0)
                    {
                        Console.WriteLine("  Properties:");
                        foreach (var kvp in props)
                            Console.WriteLine("   {0} = {1}", kvp.Key, kvp.Value);
                    }
                    Console.WriteLine();

                    // As for uploadtdp, only credentials typed on the command line are saved.
                    if (doLogin && saveLogon)
                    {
                        bool saveResult = SaveTesLoginToWindowsCredentialManagement(userEmail, userPassword, serverUrl);
                        if (saveResult)
                            Console.WriteLine("Saved credentials to Windows Credential Manager");
                        else
                            Console.WriteLine("Failed to save credentials to Windows Credential Manager");
                    }

                    // UploadExp returns false only for a missing file, a failed sign-in or an
                    // escaped exception. An error text from the request is printed, but the exit
                    // code stays 0.
                    var uploadResult = UploadExp(expFilepath, serverUrl, userEmail, userPassword, expName, expDesc, expType, reqOutputs, props);
                    if (!uploadResult)
                        exeResult = 1;

                    try
                    {
                        // As with TDPs, the experience file is deleted whether or not the upload
                        // succeeded.
                        if (deleteFile && File.Exists(expFilepath))
                        {
                            File.Delete(expFilepath);
                            Console.WriteLine("Deleted '{0}'", expFilepath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error deleting EXP file '{0}':", expFilepath);
                        Console.WriteLine(ex.Message);
                    }
                }
                else
                {
                    PrintBadArgsMessage();
                    return 1;
                }
            }
            else if ((args.Length >= 5) && (args[0].ToLower() == "createtdp"))
            {
                //Create TDP for upload from Root folder with or without Manifest
                //UploadTdpToServer createtdp [TDP_FullFilename] [RootFolder] Manifest [ManifestXml_FullFilename] 
                    //[* <deleterootfolder> <deletemanifest> <continueonmissingfiles>]
                //UploadTdpToServer createtdp [TDP_FullFilename] [RootFolder] RootFile [RootExpFile_FullFilename]
                    //[* <deleterootfolder> <deleterootfile> <continueonmissingfiles>]

                tdpFile = args[1];
                // Trailing separators are stripped because relative entry names are cut at
                // rootFolder plus the platform's directory separator.
                rootFolder = args[2].TrimEnd(new char[] { '/', '\\' });
                // Set only in the rootfile branch. In the manifest branch, any rootfile or
                // deleterootfile argument is not used.
                bool deleteRootFile = false;

                //* <deleterootfolder> <deletemanifestorexp> <continueonmissingfiles>
                bool deleteRootFolderOpt = args.Any(a => a.ToLower() == "deleterootfolder");
                // Starts true. The manifest branch replaces it with the deletemanifest flag, but
                // the rootfile branch keeps it, so the Manifest.xml generated there is always
                // removed after zipping.
                bool deleteManifestOpt = true;

                // When set, files that disappear between listing and zipping are skipped with a
                // warning instead of failing the build. A missing root file still fails it.
                bool continueOnMissingFilesOpt = args.Any(a => a.ToLower() == "continueonmissingfiles");

                // The mode word is matched without case. Any value other than manifest or rootfile
                // prints the usage text and exits with 1.
                switch (args[3].ToLower())
                {
                    case "manifest":
                        //Manifest
                        manifestXmlFile = args[4];

                        deleteManifestOpt = args.Any(a => a.ToLower() == "deletemanifest");

                        Console.WriteLine("Create TDP");
                        Console.WriteLine(" Root Folder  = " + rootFolder);
                        Console.WriteLine(" ManifestXml  = " + manifestXmlFile);
                        Console.WriteLine(" TDP Filepath = " + tdpFile);
                        Console.WriteLine(" Delete RootFolder = " + deleteRootFolderOpt.ToString());
                        Console.WriteLine(" Delete Manifest   = " + deleteManifestOpt.ToString());

                        Console.WriteLine(" Continue on missing files = " + continueOnMissingFilesOpt.ToString());
                        Console.WriteLine();

                        Console.Write("Start creating a TDP from existing manifest file");
                        // No root file is passed. The zip gets the supplied manifest as
                        // manifest.xml plus every other file in the folder, and the manifest's
                        // contents are not checked against the folder.
                        var manifestResult = MakeTdpFromFolderContents(rootFolder, null, manifestXmlFile, tdpFile, continueOnMissingFilesOpt);

                        if (!manifestResult)
                        {
                            Console.Write("Fail\n");
                            Console.WriteLine("Failed to create TDP file. TDP was not created or uploaded\n");
                            return 1;
                        }

                        try
                        {
                            // The root folder and the manifest are removed only after the TDP was
                            // built. Errors while deleting are printed, and the command still
                            // reports Done.
                            if (deleteRootFolderOpt && Directory.Exists(rootFolder))
                            {
                                Directory.Delete(rootFolder, true);
                                Console.WriteLine("Deleted '{0}'", rootFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error deleting root folder '{0}':", rootFolder);
                            Console.WriteLine(ex.Message);
                        }

                        try
                        {
                            if (deleteManifestOpt && File.Exists(manifestXmlFile))
                            {
                                File.Delete(manifestXmlFile);
                                Console.WriteLine("Deleted '{0}'", manifestXmlFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error deleting manifest file '{0}':", manifestXmlFile);
                            Console.WriteLine(ex.Message);
                        }

                        Console.Write("Done\n");
                        Console.WriteLine("TDP saved to " + tdpFile + "\n");
                        break;

                    case "rootfile":
                        //Root File
                        rootFile = args[4];

                        deleteRootFile = args.Any(a => a.ToLower() == "deleterootfile");


                        Console.WriteLine("Create TDP");
                        Console.WriteLine(" Root Folder   = " + rootFolder);
                        Console.WriteLine(" Root Filepath = " + rootFile);
                        Console.WriteLine(" TDP Filepath  = " + tdpFile);
                        Console.WriteLine(" Delete RootFolder = " + deleteRootFolderOpt.ToString());
                        Console.WriteLine(" Delete RootFile   = " + deleteRootFile.ToString());

                        Console.WriteLine(" Continue on missing files = " + continueOnMissingFilesOpt.ToString());
                        Console.WriteLine();

                        Console.WriteLine("Start creating a TDP from root folder");
                        // The generated manifest is written inside the root folder because
                        // MakeTdpFromFolderContents needs an existing manifest file. Both builders
                        // skip files named manifest.xml, ignoring case, when they walk the folder,
                        // so the manifest does not list itself and is not zipped twice.
                        manifestXmlFile = System.IO.Path.Combine(rootFolder, "Manifest.xml");

                        //Generate Manifest.xml
                        var manifestResult2 = MakeManifestXmlFromFolderContents(rootFolder, rootFile, manifestXmlFile);

                        if(!manifestResult2)
                        {
                            Console.Write("Fail\n");
                            Console.WriteLine("Failed to create TDP manifest file. TDP was not created or uploaded\n");
                            return 1;
                        }

                        //Generate TDP file
                        var result3 = MakeTdpFromFolderContents(rootFolder, rootFile, manifestXmlFile, tdpFile, continueOnMissingFilesOpt);
                        // rootFile may be a full path or a bare file name found inside rootFolder.
                        // A root file outside the folder is added at the top of the zip, under the
                        // same clash-free name the manifest gave it.
                        if (!result3)
                        {
                            Console.WriteLine("Failed to create TDP file. TDP was not created or uploaded\n");
                            return 1;
                        }

                        //Cleanup
                        try
                        {
                            // deleteManifestOpt is true on this path, so the generated manifest is
                            // removed whenever it still exists.
                            if (deleteManifestOpt && File.Exists(manifestXmlFile))
                            {
                                File.Delete(manifestXmlFile);
                                Console.WriteLine("Deleted '{0}'", manifestXmlFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error deleting manifest file '{0}':", manifestXmlFile);
                            Console.WriteLine(ex.Message);
                        }

                        if (!result3)
                        {
                            Console.Write("Fail\n");
                            Console.WriteLine("Failed to create TDP file. TDP was not created or uploaded\n");
                            return 1;
                        }

                        try
                        {
                            // The root folder is deleted before the root file. The File.Exists
                            // check on the root file covers the case where it sat inside the
                            // folder and is already gone.
                            if (deleteRootFolderOpt && Directory.Exists(rootFolder))
                            {
                                Directory.Delete(rootFolder, true);
                                Console.WriteLine("Deleted '{0}'", rootFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error deleting root folder '{0}':", rootFolder);
                            Console.WriteLine(ex.Message);
                        }

                        try
                        {
                            // Deleting a root file outside the folder is opt-in through
                            // deleterootfile. Only the TDP keeps a copy of it.
                            if (deleteRootFile && File.Exists(rootFile))
                            {
                                File.Delete(rootFile);
                                Console.WriteLine("Deleted '{0}'", rootFile);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error deleting root file '{0}':", rootFile);
                            Console.WriteLine(ex.Message);
                        }

                        Console.Write("Done\n");
                        Console.WriteLine("TDP saved to " + tdpFile + "\n");
                        break;

                    default:
                        PrintBadArgsMessage();
                        return 1;
                }
            }
            else if(args.Length >= 2 && args[0].ToLower() == "getconfigs")
            {
                // Form: 'getconfigs URL [EMAIL PASSWORD] [/SaveAsFile path]'.
                saveAsFile = null;

                serverUrl = args[1];
                userEmail = null;
                userPassword = null;

                // Example: 'getconfigs URL /SaveAsFile out.xml' has four arguments, but args[2] is
                // the label, so no credentials are read from the command line.
                if (args.Length >= 4 && string.Compare(args[2], "/SaveAsFile", true) != 0)
                {
                    userEmail = args[2];
                    userPassword = args[3];
                    doLogin = true;
                }

                // The save path is found anywhere in args. If the credentials happened to equal
                // the label, it would still be read from the word after it.
                saveAsFile = GetArgValues(args, "/SaveAsFile").FirstOrDefault();

                if (!doLogin)
                {
                    userEmail = null;
                    userPassword = null;

                    bool loginResult = GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, serverUrl);

                    if (loginResult)
                    {
                        Console.WriteLine("Retrieved credentials from Windows Credential Manager");
                    }
                    else
                    {
                        Console.WriteLine("Failed to retrieve credentials from Windows Credential Manager");
                        Console.WriteLine("  A Generic credential for \"" + serverUrl + "\" was not found");

                        loginResult = GetTesLoginFromEnvironVariables(ref userEmail, ref userPassword);
                        if (loginResult)
                        {
                            Console.WriteLine("Retrieved credentials from Environment Variables");
                        }
                        else
                        {
                            Console.WriteLine("Failed to retrieve credentials from Environment Variables");
                            if (userEmail == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserEmail\" or \"TS_DR_UserEmail\" was not found");
                            if (userPassword == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found");

                            Console.WriteLine("Could not obtain credentials");
                            return 1;
                        }
                    }
                }

                //Wait for server to be ready before continuing
                WaitForStartup(serverUrl);

                Console.WriteLine("Get configs from TVP Server");
                Console.WriteLine(" Server Url    = " + serverUrl);
                Console.WriteLine(" User Email    = " + userEmail);
                Console.WriteLine(" User Password = ************");
                if(!string.IsNullOrWhiteSpace(saveAsFile))
                    Console.WriteLine(" Save as file  = " + saveAsFile);

                // GetConfigsFromServer returns false only when sign-in or XML parsing fails. A
                // failed listing request is reported by its return value of true and an empty
                // output.
                var success = GetConfigsFromServer(serverUrl, userEmail, userPassword, saveAsFile);
                if (!success)
                    exeResult = 1;
            }
            else if (args.Length >= 2 && args[0].ToLower() == "getprojects")
            {
                saveAsFile = null;
                bool permitWriteOnly = true;
                bool includeCommonAndUserFolders = false;

                serverUrl = args[1];
                userEmail = null;
                userPassword = null;

                // args[2] and args[3] are credentials only when args[2] is not one of the three
                // labels. For example, 'getprojects URL /CanWriteOnly false' uses the stored
                // login.
                if (args.Length >= 4 && string.Compare(args[2], "/SaveAsFile", true) != 0
                                     && string.Compare(args[2], "/CanWriteOnly", true) != 0
                                     && string.Compare(args[2], "/IncludeCommonAndUserFolders", true) != 0)
                {
                    userEmail = args[2];
                    userPassword = args[3];
                    doLogin = true;
                }

                saveAsFile = GetArgValues(args, "/SaveAsFile").FirstOrDefault();
                // bool.TryParse accepts true or false in any letter case. If /CanWriteOnly is
                // missing or unreadable, the write-only filter stays on. If
                // /IncludeCommonAndUserFolders is missing or unreadable, inclusion is turned on.
                // So both options default to true, even though includeCommonAndUserFolders starts
                // out false.
                if (!bool.TryParse(GetArgValues(args, "/CanWriteOnly").FirstOrDefault(), out permitWriteOnly))
                    permitWriteOnly = true;
                if (!bool.TryParse(GetArgValues(args, "/IncludeCommonAndUserFolders").FirstOrDefault(), out includeCommonAndUserFolders))
                    includeCommonAndUserFolders = true;
                
                if (!doLogin)
                {
                    userEmail = null;
                    userPassword = null;

                    bool loginResult = GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, serverUrl);

                    if (loginResult)
                    {
                        Console.WriteLine("Retrieved credentials from Windows Credential Manager");
                    }
                    else
                    {
                        Console.WriteLine("Failed to retrieve credentials from Windows Credential Manager");
                        Console.WriteLine("  A Generic credential for \"" + serverUrl + "\" was not found");

                        loginResult = GetTesLoginFromEnvironVariables(ref userEmail, ref userPassword);
                        if (loginResult)
                        {
                            Console.WriteLine("Retrieved credentials from Environment Variables");
                        }
                        else
                        {
                            Console.WriteLine("Failed to retrieve credentials from Environment Variables");
                            if (userEmail == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserEmail\" or \"TS_DR_UserEmail\" was not found");
                            if (userPassword == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found");

                            Console.WriteLine("Could not obtain credentials");
                            return 1;
                        }
                    }
                }

                //Wait for server to be ready before continuing
                WaitForStartup(serverUrl);

                Console.WriteLine("Get projects from TVP Server");
                Console.WriteLine(" Server Url    = " + serverUrl);
                Console.WriteLine(" User Email    = " + userEmail);
                Console.WriteLine(" User Password = ************");
                if (!string.IsNullOrWhiteSpace(saveAsFile))
                    Console.WriteLine(" Save as file  = " + saveAsFile);

                Console.WriteLine(" Write Permission Only = " + permitWriteOnly.ToString());
                Console.WriteLine(" Include Common and User folders = " + includeCommonAndUserFolders.ToString());

                // Projects are read from one filtered request. The saved file holds the raw server
                // response, not the printed summary.
                var success = GetProjectsFromServer(serverUrl, userEmail, userPassword, permitWriteOnly, includeCommonAndUserFolders, saveAsFile);
                if (!success)
                    exeResult = 1;
            }
            else if (args.Length >= 2 && args[0].ToLower() == "getformats")
            {
                saveAsFile = null;
                // Form: 'getformats URL [EMAIL PASSWORD] [/SaveAsFile path] [/GetInputFormats
                // bool] [/GetOutputFormats bool]'.
                bool inputFormats = false;
                bool outputFormats = true;

                serverUrl = args[1];
                userEmail = null;
                userPassword = null;

                if (args.Length >= 4 && string.Compare(args[2], "/SaveAsFile", true) != 0 
                                     && string.Compare(args[2], "/GetInputFormats", true) != 0
                                     && string.Compare(args[2], "/GetOutputFormats", true) != 0)
                {
                    userEmail = args[2];
                    userPassword = args[3];
                    doLogin = true;
                }

                saveAsFile = GetArgValues(args, "/SaveAsFile").FirstOrDefault();

                // TryParse sets its out value to false when parsing fails, so a missing label
                // gives false, not the initial value. Example: only '/GetInputFormats true' lists
                // input formats alone. With neither label, both values are false and the check
                // below selects output formats.
                bool.TryParse(GetArgValues(args, "/GetInputFormats").FirstOrDefault(), out inputFormats);
                bool.TryParse(GetArgValues(args, "/GetOutputFormats").FirstOrDefault(), out outputFormats);

                if (!inputFormats && !outputFormats)
                {
                    outputFormats = true;
                }

                if (!doLogin)
                {
                    userEmail = null;
                    userPassword = null;

                    bool loginResult = GetTesLoginFromWindowsCredentialManagement(ref userEmail, ref userPassword, serverUrl);

                    if (loginResult)
                    {
                        Console.WriteLine("Retrieved credentials from Windows Credential Manager");
                    }
                    else
                    {
                        Console.WriteLine("Failed to retrieve credentials from Windows Credential Manager");
                        Console.WriteLine("  A Generic credential for \"" + serverUrl + "\" was not found");

                        loginResult = GetTesLoginFromEnvironVariables(ref userEmail, ref userPassword);
                        if (loginResult)
                        {
                            Console.WriteLine("Retrieved credentials from Environment Variables");
                        }
                        else
                        {
                            Console.WriteLine("Failed to retrieve credentials from Environment Variables");
                            if (userEmail == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserEmail\" or \"TS_DR_UserEmail\" was not found");
                            if (userPassword == null)
                                Console.WriteLine("  Environment variable \"TS_TDP_UserPassword\" or \"TS_DR_UserPassword\" was not found");

                            Console.WriteLine("Could not obtain credentials");
                            return 1;
                        }
                    }
                }

                //Wait for server to be ready before continuing
                WaitForStartup(serverUrl);

                Console.WriteLine("Get supported formats from TVP Server");
                Console.WriteLine(" Server Url    = " + serverUrl);
                Console.WriteLine(" User Email    = " + userEmail);
                Console.WriteLine(" User Password = ************");
                if (!string.IsNullOrWhiteSpace(saveAsFile))
                    Console.WriteLine(" Save as file  = " + saveAsFile);

                Console.WriteLine(" List input formats = {0}", inputFormats);
                Console.WriteLine(" List output formats = {0}", outputFormats);

                // Each listing signs in separately, so asking for both means two sign-ins. Either
                // one failing sets the exit code to 1.
                if (inputFormats)
                {
                    var success = GetInputFormatsFromServer(serverUrl, userEmail, userPassword, saveAsFile);
                    if (!success)
                        exeResult = 1;
                }

                if (outputFormats)
                {
                    var success = GetOutputFormatsFromServer(serverUrl, userEmail, userPassword, saveAsFile);
                    if (!success)
                        exeResult = 1;
                }
            }
            else
            {
                // Reached for an unknown command word or when a command has too few arguments, for
                // example createtdp with fewer than five.
                PrintBadArgsMessage();
                return 1;
            }

            Console.WriteLine();

            // Times are local wall-clock times. Time Taken is their difference, printed as a
            // TimeSpan.
            DateTime dtEnd = DateTime.Now;
            Console.WriteLine("Start Time = {0}", dtStart);
            Console.WriteLine("End Time =   {0}", dtEnd);
            Console.WriteLine("Time Taken = {0}", dtEnd.Subtract(dtStart).ToString());
            Console.WriteLine("Exiting");
            
            // exeResult is 0 unless a command's worker returned false. Earlier returns have
            // already given 1 for argument and credential problems.
            return exeResult;
        }

        /// <summary>
        /// Prints the accepted command forms. It only describes them; the parsing in Main decides
        /// what is accepted, so keep this text in step when arguments change.
        /// </summary>
        public static void PrintBadArgsMessage()
        {
            Console.WriteLine("This application expects one of the following sets of input arguments:");
            Console.WriteLine("Note: Each line is an argument and values surrounded by '[]' are to be replaced.");
            Console.WriteLine("      Values surrounded by '<>' are optional' and can be added (without <>) if required.");
            Console.WriteLine("      If any of your arguments contain spaces ensure that those values are enclosed in double quotes.");
            Console.WriteLine("      The Folder argument must be 'Self', 'Common' or 'Project' (no quotes).");
            Console.WriteLine("      If Folder argument 'Project' then next argument is the project Id");
            Console.WriteLine();

            Console.WriteLine("  Create a TDP (existing manifest):");
            Console.WriteLine("    createtdp");
            Console.WriteLine("    [TdpFilePath]");
            Console.WriteLine("    [RootFolderPath]");
            Console.WriteLine("    manifest");
            Console.WriteLine("    [manifestXmlFilePath]");
            Console.WriteLine("    <deleterootfolder>");
            Console.WriteLine("    <deletemanifest>");
            Console.WriteLine("    <continueonmissingfiles>");
            Console.WriteLine();

            Console.WriteLine("  Create a TDP:");
            Console.WriteLine("    createtdp");
            Console.WriteLine("    [TdpFilePath]");
            Console.WriteLine("    [RootFolderPath]");
            Console.WriteLine("    rootfile");
            Console.WriteLine("    [RootFilePath]");
            Console.WriteLine("    <deleterootfolder>");
            Console.WriteLine("    <deleterootfile>");
            Console.WriteLine("    <continueonmissingfiles>");
            Console.WriteLine();

            Console.WriteLine("  Upload a TDP to TVP Server");
            Console.WriteLine("    uploadtdp");
            Console.WriteLine("    [TdpFilePath]");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [UserEmail]");
            Console.WriteLine("    [UserPassword]");
            Console.WriteLine("    [Folder]");
            Console.WriteLine("    <deletetdp>");
            Console.WriteLine("    <rememberme>");
            Console.WriteLine("    </Output> [Value]");
            Console.WriteLine("    </PropName> [Value] </PropValue> [Value]");
            Console.WriteLine("    </Config> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Upload a TDP to TVP Server (using saved login)");
            Console.WriteLine("    uploadtdp");
            Console.WriteLine("    [TdpFilePath]");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [Folder]");
            Console.WriteLine("    <deletetdp>");
            Console.WriteLine("    </Output> [Value]");
            Console.WriteLine("    </PropName> [Value] </PropValue> [Value]");
            Console.WriteLine("    </Config> [Value]");

            Console.WriteLine("  Upload an Experience file (.exp) to TVP Server");
            Console.WriteLine("    uploadexp");
            Console.WriteLine("    [ExpFilePath]");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [UserEmail]");
            Console.WriteLine("    [UserPassword]");
            Console.WriteLine("    <deleteexp>");
            Console.WriteLine("    <rememberme>");
            Console.WriteLine("    </Name> [Value]");
            Console.WriteLine("    </Desc> [Value]");
            Console.WriteLine("    </Type> [Value]");
            Console.WriteLine("    </Output> [Value]");
            Console.WriteLine("    </PropName> [Value] </PropValue> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Upload an Experience file (.exp) to TVP Server (using saved login)");
            Console.WriteLine("    uploadexp");
            Console.WriteLine("    [ExpFilePath]");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    <deleteexp>");
            Console.WriteLine("    </Name> [Value]");
            Console.WriteLine("    </Desc> [Value]");
            Console.WriteLine("    </Type> [Value]");
            Console.WriteLine("    </Output> [Value]");
            Console.WriteLine("    </PropName> [Value] </PropValue> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Get configs from TVP Server");
            Console.WriteLine("    getconfigs");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [UserEmail]");
            Console.WriteLine("    [UserPassword]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Get configs from TVP Server (using saved login)");
            Console.WriteLine("    getconfigs");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Get projects from TVP Server");
            Console.WriteLine("    getprojects");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [UserEmail]");
            Console.WriteLine("    [UserPassword]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine("    </CanWriteOnly> [true/false]");
            Console.WriteLine();

            Console.WriteLine("  Get projects from TVP Server (using saved login)");
            Console.WriteLine("    getprojects");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine("    </CanWriteOnly> [true/false]");
            Console.WriteLine();

            Console.WriteLine("  Get formats from TVP Server");
            Console.WriteLine("    getformats");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    [UserEmail]");
            Console.WriteLine("    [UserPassword]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine();

            Console.WriteLine("  Get formats from TVP Server (using saved login)");
            Console.WriteLine("    getformats");
            Console.WriteLine("    [ServerUrl]");
            Console.WriteLine("    </SaveAsFile> [Value]");
            Console.WriteLine();

            Console.WriteLine("Please rerun this application with arguments as seen above.");
        }

        //Save user's login credentials in Windows credential manager
        public static bool SaveTesLoginToWindowsCredentialManagement(string userEmail, string userPassword, string serverUrl)
        {
            // The credential uses serverUrl as its target and the email as its user name. If
            // Exists reports an entry already stored, nothing is written and true is returned, so
            // a new password does not replace a stored one.
            bool result = false;

            //See if credential already exists
            var credential = new Credential(userEmail, userPassword, serverUrl);
            if (!credential.Exists())
            {
                //Save credential
                credential.Description = "TVP Server Login";
                // Stored as a Generic credential persisted on this computer, which is the kind the
                // lookup by target in GetTesLoginFromWindowsCredentialManagement expects.
                credential.PersistanceType = PersistanceType.LocalComputer;
                credential.Type = CredentialType.Generic;

                result = credential.Save();
            }
            else
            {
                result = true;
            }

            return result;
        }

        //Attempt to retrieve user credentials from Windows credential manager
        public static bool GetTesLoginFromWindowsCredentialManagement(ref string userEmail, ref string userPassword, string serverUrl)
        {
            // Returns true only when Load finds an entry for serverUrl. On failure both ref values
            // are left as they were, and every caller in Main sets them to null first.
            bool result = false;

            // Credential is disposable, so the using block releases it after Username and Password
            // have been copied out.
            using (var credential = new Credential())
            {
                credential.Target = serverUrl; //Make sure 'Target' name of credential is the server name, must be unique
                bool load = credential.Load();

                if (load)
                {
                    userEmail = credential.Username;
                    userPassword = credential.Password;

                    result = true;
                }
            }

            return result;
        }

        //Attempt to retrieve user credentials from App config(deprecated)
        public static bool GetTesLoginFromAppConfig(ref string userEmail, ref string userPassword, ref string serverUrl)
        {
            // Each 'Credential' app setting is Base64 text of data protected with DPAPI for the
            // current Windows user and the entropy bytes. It can only be decrypted by that user.
            // Every entry is tried, and the last one that matches fills all three ref values.
            bool result = false;
            
            //Get stored logon credentials
            string[] credentials = ConfigurationManager.AppSettings.GetValues("Credential");
            foreach (var encData in credentials)
            {
                //Decrypt values
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(encData), entropy, DataProtectionScope.CurrentUser); //entropy optional.
                // The plain text is UTF-16, matching the Encoding.Unicode used for the entropy,
                // and has three CRLF-separated lines.
                var plainText = Encoding.Unicode.GetString(bytes);

                // The lines must appear in the order user, pass, url. An entry whose text does not
                // match is skipped without changing the ref values.
                Match m = Regex.Match(plainText, "user=(.*)\r\npass=(.*)\r\nurl=(.*)");
                if (m.Success)
                {
                    userEmail = m.Groups[1].Value;
                    userPassword = m.Groups[2].Value;
                    serverUrl = m.Groups[3].Value;
                    result = true;
                }
            }

            return result;
        }

        //Attempt to retrieve user credentials from Environment Variables
        public static bool GetTesLoginFromEnvironVariables(ref string userEmail, ref string userPassword)
        {
            // The TS_TDP_ names take priority, and each missing one falls back to its TS_DR_ name
            // on its own. So TS_TDP_UserEmail with TS_DR_UserPassword also works.
            userEmail = Environment.GetEnvironmentVariable("TS_TDP_UserEmail");
            userPassword = Environment.GetEnvironmentVariable("TS_TDP_UserPassword");

            if (userEmail == null)
                userEmail = Environment.GetEnvironmentVariable("TS_DR_UserEmail");

            if (userPassword == null)
                userPassword = Environment.GetEnvironmentVariable("TS_DR_UserPassword");

            // A variable that is set but empty counts as found. Only an unset variable gives null.
            bool result = (userEmail != null && userPassword != null);
            return result;
        }

        //Return an array of SetCookie values that are correctly split 
        //  ( To resolve multiple Set-Cokie headers that were collapsed into one line with coma sep, that can't be easily split because of coma within the expires=DATE )
        // returns [] empty list if no Set-Cookie headers in original
        public static string[] SplitSetCookieString(string setCookieString)
        {
            // Returns an empty array for a null header, so callers can use the Length to tell
            // whether any cookies were set.
            List<string> cookieStrings = new List<string>();


            if (setCookieString != null)
            {
                //some set-cookie values are out of sequence due to multiline format.
                // each cookie value is separated by " , " which would also be within any expire date values
                // so we need to split then rejoin where we can. This parser won't work if sequenced out.

                string[] scStrings = setCookieString.Split(new Char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                // An element containing expires= after its first character is rejoined with the
                // next one. Example: 'a=1; expires=Wed, DD-Mon-YYYY hh:mm:ss GMT; path=/,b=2'
                // splits into 'a=1; expires=Wed', ' DD-Mon-YYYY hh:mm:ss GMT; path=/' and 'b=2'.
                // The first two are joined back, giving two cookie strings. Leading spaces are
                // kept here and removed by ParseCookieStringAsCookie.
                for (int cntr = 0; cntr < scStrings.Length; cntr++)
                {
                    //This element holds an expires date whose tail was split off into the next element; rejoin them when there is a next one
                    if (scStrings[cntr].IndexOf("expires=", StringComparison.OrdinalIgnoreCase) > 0 && (cntr + 1) < scStrings.Length)
                    {
                        //concatenate with next as they got split
                        cookieStrings.Add(scStrings[cntr] + "," + scStrings[cntr + 1]);
                        // Skips the element just merged. Only one following element is joined,
                        // which matches the single comma in a weekday-prefixed date.
                        cntr++; // already processed next one here
                    }
                    else
                    {
                        cookieStrings.Add(scStrings[cntr]); // Just add the cookie value normally
                    }
                }
            }


            // RemoveEmptyEntries drops the empty pieces between doubled commas, so they never
            // produce cookie strings.
            return cookieStrings.ToArray();
        }


        //Slightly icky Cookie String to C# cookies --parse and create new Cookie object
        public static Cookie ParseCookieStringAsCookie(string cookieString, string domainUrl)
        {
            // Returns null when the string has no name=value pair. GetSignInCookies drops null
            // results.
            Cookie newCookie = null;
            // Each match is optional whitespace, a key running up to '=', and a value running up
            // to ';' or '='. For example, 'sid=abc; path=/' gives sid=abc, then path=/. A date
            // value with a comma is captured whole, because the comma is neither of those stop
            // characters.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("\\s*([^=]+)=([^=;]*);?");
            System.Text.RegularExpressions.MatchCollection matches = regex.Matches(cookieString);
            int i = matches.Count;
            if (i > 0)
            {
                //Create a new cookie
                newCookie = new Cookie();
                // The domain is taken from the host of the server URL, not from any domain
                // attribute in the header. This lets the cookie be added to a CookieContainer,
                // which needs a domain, and sent back to that host.
                Uri uri = new Uri(domainUrl);
                newCookie.Domain = uri.Host;

                NameValueCollection kvcol = new NameValueCollection();

                for (int index = 0; index < i; index++)
                {
                    System.Text.RegularExpressions.Match m = matches[index];
                    if (m.Success && (m.Captures.Count > 0))
                    {
                        //assume first key=value is the name and value of the cookie
                        string key = m.Groups[1].Value.Trim();
                        string value = m.Groups[2].Value.Trim();
                        // The first pair is the cookie itself. Later pairs are attributes, kept
                        // only long enough to read path and expires.
                        if (index == 0)
                        {
                            newCookie.Name = key;
                            newCookie.Value = value;
                        }
                        else
                            kvcol.Add(key, value); //These are the properties of the cookie
                    }
                }

                //only expires and path properties are important for presenting to the server
                if (kvcol.AllKeys.Contains("path"))
                    newCookie.Path = kvcol["path"];
                // Attribute names are matched with exact case, so only lowercase path and expires
                // are applied. Other attributes are ignored.
                if (kvcol.AllKeys.Contains("expires"))
                {
                    string expires = kvcol["expires"];
                    DateTime dt;
                    // If the expires text does not parse, Expires stays unset and the cookie is
                    // treated as a session cookie.
                    if (DateTime.TryParse(expires, out dt))
                        newCookie.Expires = dt;
                }
            }

            // The returned cookie has at least a Domain, a Name and a Value. Path and Expires are
            // set only when present.
            return newCookie;
        }


        //Upload file to external url
        public static string UploadFilesToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string[] filepaths, int httpTimeoutSec, ref string error, NameValueCollection formFields = null)
        {
            //Create boundary
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");

            //create the request
            var request = (HttpWebRequest)WebRequest.Create(url);
            // The boundary is 28 dashes followed by the current tick count in hex, so it changes
            // on every call.
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Method = "POST";
            request.KeepAlive = true;
            // The setting is in seconds and HttpWebRequest uses milliseconds. Timeout covers
            // getting the request stream and the response, while ReadWriteTimeout covers writing
            // the body and reading the reply.
            request.Timeout = httpTimeoutSec * 1000;
            request.ReadWriteTimeout = httpTimeoutSec * 1000;

            //Cookies
            if (cookies != null)
            {
                // CookieContainer.Add(Cookie) rejects a cookie without a domain. Cookies from
                // ParseCookieStringAsCookie always have one.
                request.CookieContainer = new CookieContainer();
                foreach (var cookie in cookies)
                    request.CookieContainer.Add(cookie);
            }

            //Setup buffer
            Stream buffStream = new MemoryStream();

            //Setup header seperator and footer
            byte[] headerSeperatorByteArray = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            // The body has this shape: CRLF, --B, CRLF, a field header, a blank line and a value,
            // repeated for each field; then the same for each file with its bytes; then CRLF,
            // --B--. The CRLF before the first boundary is a preamble, which multipart parsers
            // ignore.
            byte[] footer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");


            //Add form fields
            //(<fields>*)
            string fieldHeaderFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            // NameValueCollection stores repeated keys as one key with several values. The inner
            // loop writes one part per value, so each AdditionalOutput value becomes its own part.
            if (formFields != null)
            {
                foreach (string key in formFields.Keys)
                {
                    foreach (var value in formFields.GetValues(key))
                    {
                        string header = string.Format(fieldHeaderFormat, key, value);
                        byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                        buffStream.Write(headerSeperatorByteArray, 0, headerSeperatorByteArray.Length);
                        buffStream.Write(headerbytes, 0, headerbytes.Length);
                    }
                }
            }
            

            //Add each file
            //(<file>+)
            string fileHeaderFormat = "Content-Disposition: form-data; name=\"{0}\"; {1}\r\nContent-Type: application/octet-stream\r\n\r\n";
            // Only the file name goes into the part header. The directory part of the path is not
            // sent, and the name is made ASCII by CreateContentDispositionFilenameParameterValue.
            for (int i = 0; i < filepaths.Length; i++)
            {

                buffStream.Write(headerSeperatorByteArray, 0, headerSeperatorByteArray.Length);

                string filename = Path.GetFileName(filepaths[i]);
                string header = string.Format(fileHeaderFormat, fileDataFieldName, CreateContentDispositionFilenameParameterValue(filename));
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                buffStream.Write(headerbytes, 0, headerbytes.Length);

                // The whole file is copied into the in-memory body, so memory use grows with file
                // size. This is why UploadTdpInChunks sends large TDPs in ranges instead.
                using (var fileStream = new FileStream(filepaths[i], FileMode.Open, FileAccess.Read))
                {
                    byte[] buffer = new byte[1024];
                    int bytesRead = 0;
                    while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        buffStream.Write(buffer, 0, bytesRead);
                    }
                }
            }
            
            // Add the end of the request
            buffStream.Write(footer, 0, footer.Length);
            
            // Copy the buffStream content to the request
            request.ContentLength = buffStream.Length;

            // ContentLength is set from the finished buffer before the request stream is opened,
            // so the body is sent with a known length in one piece.
            using (Stream requestStream = request.GetRequestStream())
            {
                buffStream.Position = 0;
                buffStream.CopyTo(requestStream);
            }

            // Status errors from the server are raised by GetResponse, which sits outside the try
            // block. They reach the caller as a WebException. error is set only for failures while
            // reading the body.
            using (WebResponse response = request.GetResponse())
            {
                try
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader responseReader = new StreamReader(responseStream);
                    // Returns the raw response text. Callers pass it to PrintUploadResponseJson
                    // when error is still null.
                    return responseReader.ReadToEnd();
                }
                catch (WebException wex)
                {
                    if (wex.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse errorResponse = (HttpWebResponse)wex.Response;
                        error = string.Format("Errorcode: {0}", Convert.ToInt32(errorResponse.StatusCode));
                    }
                    else
                    {
                        error = string.Format("Error: {0}", wex.Status);
                    }
                    return null;
                }
            }
        }

        //Upload file chunk to external url
        public static string UploadFileChunkToRemoteUrl(string url, string fileDataFieldName, Cookie[] cookies, string filepath, long rangeFrom, long rangeTo, long fileLength, int httpTimeoutSec, ref string error, NameValueCollection formFields = null)
        {
            //Create boundary
            string boundary = "----------------------------" + DateTime.Now.Ticks.ToString("x");
            // Sends bytes rangeFrom to rangeTo, inclusive, of the file as one multipart part. The
            // range is stated in both the request headers and the part header, and the same form
            // fields are sent with every chunk.
            string filename = Path.GetFileName(filepath);

            //create the request
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // Example: with a chunk size of 100 and a 250-byte file, the second chunk sends
            // Content-Range 'bytes 100-199/250' and the last sends 'bytes 200-249/250'.
            request.Headers.Add("Content-Disposition", "attachment; " + CreateContentDispositionFilenameParameterValue(filename));
            request.Headers.Add("Content-Range", string.Format("bytes {0}-{1}/{2}", rangeFrom, rangeTo, fileLength));
            request.Method = "POST";
            request.KeepAlive = true;
            request.Timeout = httpTimeoutSec * 1000;
            request.ReadWriteTimeout = httpTimeoutSec * 1000;

            //Cookies
            if (cookies != null)
            {
                request.CookieContainer = new CookieContainer();
                foreach (var cookie in cookies)
                    request.CookieContainer.Add(cookie);
            }

            //Setup buffer
            Stream buffStream = new MemoryStream();

            //Setup header seperator and footer
            byte[] headerSeperatorByteArray = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] footer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--");


            //Add form fields
            //(<fields>*)
            string fieldHeaderFormat = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";
            if (formFields != null)
            {
                foreach (string key in formFields.Keys)
                {
                    foreach (var value in formFields.GetValues(key))
                    {
                        string header = string.Format(fieldHeaderFormat, key, value);
                        byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                        buffStream.Write(headerSeperatorByteArray, 0, headerSeperatorByteArray.Length);
                        buffStream.Write(headerbytes, 0, headerbytes.Length);
                    }
                }
            }


            //Add file chunk
            //(<file>+)
            string header2Format = "Content-Disposition: form-data; name=\"{0}\"; {1}\r\nContent-Range: bytes {2}-{3}/{4}\r\nContent-Type: application/octet-stream\r\n\r\n";
            
            buffStream.Write(headerSeperatorByteArray, 0, headerSeperatorByteArray.Length);

            string header2 = string.Format(header2Format, fileDataFieldName, CreateContentDispositionFilenameParameterValue(filename), rangeFrom, rangeTo, fileLength);
            byte[] header2bytes = System.Text.Encoding.UTF8.GetBytes(header2);
            buffStream.Write(header2bytes, 0, header2bytes.Length);

            using (var fileStream = new FileStream(filepath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[1024];
                int bytesRead = 0;

                //We want to read rangeFrom to rangeTo
                long totalBytesToRead = rangeTo - rangeFrom + 1;
                // Seeks to the chunk start, then reads at most 1024 bytes at a time until the
                // range is used up or the file ends. For the range 200-249, that is one read of 50
                // bytes.
                fileStream.Seek(rangeFrom, SeekOrigin.Begin);
                while (totalBytesToRead > 0 && (bytesRead = fileStream.Read(buffer, 0, Convert.ToInt32(Math.Min(totalBytesToRead, Convert.ToInt64(buffer.Length))))) != 0)
                {
                    buffStream.Write(buffer, 0, bytesRead);
                    totalBytesToRead -= bytesRead;
                }
            }

            // Add the end of the request
            buffStream.Write(footer, 0, footer.Length);

            // Copy the buffStream content to the request
            request.ContentLength = buffStream.Length;

            using (Stream requestStream = request.GetRequestStream())
            {
                buffStream.Position = 0;
                buffStream.CopyTo(requestStream);
            }

            // Here GetResponse is inside the try block, so an HTTP error status comes back as a
            // null result with error set, instead of an exception. This lets the chunk loop print
            // the error and go on to the next chunk.
            try
            {
                using (WebResponse response = request.GetResponse())
                {
                    Stream responseStream = response.GetResponseStream();
                    StreamReader responseReader = new StreamReader(responseStream);
                    return responseReader.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                if (wex.Status == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = (HttpWebResponse)wex.Response;
                    // Example text: '[WebException]: Status=ProtocolError, Errorcode=500,
                    // Message=...', where the code comes from the response the exception carries.
                    error = string.Format("[{0}]: Status={1}, Errorcode={2}, Message={3}", wex.GetType().Name, Enum.GetName(typeof(WebExceptionStatus), wex.Status), Convert.ToInt32(response.StatusCode), wex.Message);
                }
                else
                {
                    error = string.Format("[{0}]: Status={1}, Message={2}", wex.GetType().Name, Enum.GetName(typeof(WebExceptionStatus), wex.Status), wex.Message);
                }
            }
            catch (Exception ex)
            {
                error = string.Format("[{0}]: Message={1}", ex.GetType().Name, ex.Message);
            }

            return null;
        }



        //Create a TDP with Manifest.xml listing files in root folder
        public static bool MakeTdpFromFolderContents(string rootFolder, string rootFilepath, string manifestXmlFilepath, string outputTdpFilepath, bool continueOnMissingFiles)
        {
            // Checks the inputs and writes the zip: first the manifest as manifest.xml, then an
            // entry for every subfolder, then every other file by its relative path. A root file
            // outside the folder is added last, at the top level. On any failure the partial
            // output is deleted and false is returned.
            bool result = false;
            string msg = null;
            List<string> skippedFiles = new List<string>();

            Console.WriteLine("Creating TDP ...");

            // Each failed check only sets msg, and a later check can replace an earlier message.
            // The zip is written only while msg is still empty.
            if (!File.Exists(manifestXmlFilepath))
            {
                msg = string.Format("Manifest file '{0}' not found", manifestXmlFilepath);
            }
            else if (!Directory.Exists(rootFolder))
            {
                msg = string.Format("Root directory '{0}' not found", rootFolder);
            }

            //Check and validate rootFilepath
            //Allow for rootFilepath to only contain the file name, other it must be the full path
            string rootPathUsed = null;
            // A root file that exists as given is used as is. A bare file name is looked for
            // inside rootFolder, so 'model.exp' with folder C:\R becomes C:\R\model.exp. A path
            // with a directory that does not exist is an error.
            if (!string.IsNullOrWhiteSpace(rootFilepath))
            {
                if (!File.Exists(rootFilepath))
                {
                    // A value equal to its own file name has no directory part. Only such a value
                    // is resolved against rootFolder.
                    if (rootFilepath == Path.GetFileName(rootFilepath))
                    {
                        //Option a - Root file is in Tdp Root foler - search for rootFilepath in Root folder using just the filename (rather than full path)
                        var possibleRootFilepath = Path.Combine(rootFolder, rootFilepath);
                        if (!File.Exists(possibleRootFilepath))
                        {
                            msg = string.Format("Root file '{0}' not found in root folder '{1}'", rootFilepath, rootFolder);
                        }
                        else
                        {
                            rootPathUsed = possibleRootFilepath;
                        }
                    }
                    else
                    {
                        //Option b - Root file is elsewhere - Not allowed due to possible name clashes
                        //  - rootFilepath is full path of form 'C:\Root\MainAppPathForTdp' and is not in 'Root' folder by itself.
                        msg = string.Format("Root file '{0}' not found", rootFilepath);
                    }
                }
                else
                {
                    rootPathUsed = rootFilepath;
                }
            }

            // FileMode.Create replaces any existing file at the output path. FileShare.None keeps
            // other processes from opening it while it is being written.
            if (String.IsNullOrWhiteSpace(msg))
            {
                //Create the file
                using (FileStream zipOutFile = new FileStream(outputTdpFilepath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    //Create the zip 
                    using (ZipArchive zip = new ZipArchive(zipOutFile, ZipArchiveMode.Create))
                    {
                        //Add manifest.xml
                        zip.CreateEntryFromFile(manifestXmlFilepath, "manifest.xml", CompressionLevel.Optimal);
                        // The manifest is always stored under the lowercase name manifest.xml,
                        // whatever the source file is called.
                        Console.WriteLine("  Added manifest file");

                        //Add top-level folder entries
                        //Need to do this for when there are no files in the folder as CreateEntryFromFile (below) creates subfolders
                        //but not top-level folders.
                        foreach (string dir in Directory.EnumerateDirectories(rootFolder, "*", SearchOption.AllDirectories))
                        {
                            // Relative names rely on rootFolder having no trailing separator
                            // (trimmed in Main). "R/sub/a" (or "C:\R\sub\a" on Windows)
                            // becomes "sub/a/".
                            var entryName = dir.Replace(rootFolder + Path.DirectorySeparatorChar, "").Replace('\\', '/') + "/";
                            // Entry names ending in '/' are how a zip records folders, so empty
                            // subfolders also appear in the TDP.
                            zip.CreateEntry(entryName);
                            Console.WriteLine("  Added directory \"{0}\"", entryName);
                        }

                        //Add all root folder files
                        bool folderContainsRootFile = false;
                        // The walk covers all subfolders. Paths come back built on rootFolder
                        // exactly as given, which the prefix removal and root-file comparison
                        // below rely on.
                        foreach (var file in Directory.EnumerateFiles(rootFolder, "*", SearchOption.AllDirectories))
                        {
                            //Skip manifest and the file we'll eventually save to
                            if (Path.GetFileName(file).ToLower() != "manifest.xml" 
                                    && string.Compare(outputTdpFilepath, file, ignoreCase:true) != 0)
                            {
                                //Replace slashes and remove the filepath leading to the root so that we have a valid path (uri) relative to the root, e.g. 'folder/filename.ext'
                                var relativeFilepath = file.Replace(rootFolder + Path.DirectorySeparatorChar, "").Replace('\\', '/');
                                // The comparison is case-sensitive on full paths. A bare root name
                                // joined with Path.Combine gives the same spelling as the
                                // enumerated path, because Main trims trailing separators from
                                // rootFolder.
                                bool isRootFile = rootPathUsed != null && string.Compare(rootPathUsed, file, ignoreCase:false) == 0;
                                try
                                {
                                    // A FileNotFoundException here means the file disappeared
                                    // after it was listed. The catch decides between failing and
                                    // skipping it.
                                    zip.CreateEntryFromFile(file, relativeFilepath, CompressionLevel.Optimal);
                                    if (isRootFile)
                                        folderContainsRootFile = true;
                                    Console.WriteLine("  Added {1}file \"{0}\"", relativeFilepath, isRootFile ? "root " : "");
                                }
                                catch(System.IO.FileNotFoundException ex)
                                {
                                    if (isRootFile)
                                    {
                                        msg = string.Format("Root file '{0}' was not found while creating the TDP. Exception: {1}", file, ex.Message);
                                        // break leaves the loop with msg set. The using blocks
                                        // still close the archive, and the failure path below
                                        // deletes it.
                                        break;
                                    }
                                    else if(!continueOnMissingFiles)
                                    {
                                        msg = string.Format("File '{0}' was not found while creating the TDP. Exception: {1}", file, ex.Message);
                                        break;
                                    }
                                    else
                                    {
                                        skippedFiles.Add(file);
                                        Console.WriteLine("  Warning: skipped missing file \"{0}\"", relativeFilepath);
                                    }
                                }
                            }
                        }

                        //Add root file, if root folder doesn't include it
                        if (String.IsNullOrEmpty(msg) && rootPathUsed != null)
                        {
                            // Reached only when the root file was resolved but not found during
                            // the walk, meaning it lives outside rootFolder.
                            if (!folderContainsRootFile)
                            {
                                //Root file isn't in folder, but still needs including, e.g. App-RootFolder\model.exp

                                //
                                //Firstly, check that the root file name when listed at the top-level isn't already taken
                                //Add an incrementing suffix to the filename, if needed.
                                //
                                var xpFilename = Path.GetFileName(rootPathUsed);
                                // The clash check looks only at files on disk at the top level of
                                // rootFolder. These are the names the walk above placed at the zip
                                // root.
                                var dirinfo = Directory.EnumerateFiles(rootFolder, "*", SearchOption.TopDirectoryOnly);

                                // Check if root-file is already at root of zipped TDP - if so clashes would necessitate a different filename
                                var isDifferent = dirinfo.Where(a => string.Compare(Path.GetFileName(a), xpFilename, ignoreCase: false) == 0).Any();
                                // The loop tries name_1, name_2 and so on until a free name is
                                // found. For example, if model.exp and model_1.exp both exist, the
                                // root file is stored as model_2.exp.
                                // MakeManifestXmlFromFolderContents uses the same rule, so the
                                // manifest entry and the zip entry get the same name.
                                if (isDifferent)
                                {
                                    // Root file needs to be renamed due to clash, e.g. root-file.fmw would be called root-file_1.fmd

                                    Console.WriteLine("  Root file \"{0}\" at root of zip file would clash with existing file", xpFilename);

                                    int found = 1;
                                    do
                                    {
                                        // The suffix goes before the extension, and
                                        // Path.GetExtension keeps the dot, so 'model.exp' gives
                                        // 'model_1.exp'.
                                        String newFilename = Path.GetFileNameWithoutExtension(rootPathUsed) + "_" + found + Path.GetExtension(rootPathUsed);
                                        bool rename = !dirinfo.Where(a => string.Compare(Path.GetFileName(a), newFilename, ignoreCase: false) == 0).Any();
                                        if (rename)
                                        {
                                            Console.WriteLine("  Root file \"{0}\" is saved as \"{1}\" to avoid clash", xpFilename, newFilename);
                                            xpFilename = newFilename;
                                            isDifferent = false;
                                        }
                                        else
                                        {
                                            found++;
                                        }
                                    } while (isDifferent);

                                }

                                // 
                                // Write the actual file to the zip file
                                //
                                try
                                {
                                    // The entry uses the clash-free name, but the message prints
                                    // the original file name.
                                    zip.CreateEntryFromFile(rootPathUsed, xpFilename, CompressionLevel.Optimal);
                                    Console.WriteLine("  Added root file \"{0}\"", Path.GetFileName(rootPathUsed));
                                }
                                catch (System.IO.FileNotFoundException ex)
                                {
                                    msg = string.Format("Root file '{0}' was not found while creating the TDP. Exception: {1}", rootPathUsed, ex.Message);
                                }
                            }
                        }
                    }
                } 

                // The archive is reopened for reading only after the using blocks above have
                // closed it, because the compressed sizes are final only then.
                if (string.IsNullOrWhiteSpace(msg))
                {
                    //Print size of each entry
                    Console.WriteLine("Entry sizes:");
                    using (ZipArchive zip = ZipFile.Open(outputTdpFilepath, ZipArchiveMode.Read))
                    {
                        foreach (var e in zip.Entries)
                        {
                            float percentCompressed = 100f;
                            // Zero-length entries stay at 100% to avoid dividing by zero. Example:
                            // 1000 bytes stored as 250 prints 25%.
                            if (e.Length > 0)
                                percentCompressed = Convert.ToSingle(100 * ((decimal)e.CompressedLength / (decimal)e.Length));
                            Console.WriteLine("  \"{0}\". Compressed size = {1:0.##}%", e.FullName, percentCompressed);
                        }
                    }

                    if (skippedFiles.Count > 0)
                    {
                        Console.WriteLine("TDP created with warnings. {0} file(s) were skipped: ", skippedFiles.Count);
                        foreach (var filename in skippedFiles)
                            Console.WriteLine("  {0}", filename);
                    }
                }
            }

            //Check output file exists
            result = string.IsNullOrWhiteSpace(msg) && File.Exists(outputTdpFilepath);
            // Success needs both an empty msg and the output file on disk. On failure the output
            // is deleted as well as possible, and any error while deleting is ignored.
            if (result)
                Console.WriteLine("TDP creation Ok");
            else
            {
                try
                {
                    if (File.Exists(outputTdpFilepath))
                        File.Delete(outputTdpFilepath);
                }
                catch { }

                Console.WriteLine("TDP creation Failed");
                Console.WriteLine("  {0}", msg);
            }

            return result;
        }

        //Create tdp manifest.xml listing files in root folder
        public static bool MakeManifestXmlFromFolderContents(string rootFolder, string rootFilepath, string outputManifestXmlFilepath)
        {
            // Writes an XML list with one FileEntry per file in rootFolder, each holding the
            // relative Name and a RootFlag. A root file outside the folder is added at the top
            // level under a clash-free name. The result depends only on whether the output file
            // exists afterwards.
            bool result = false;
            string msg = null;

            Console.Write("Creating Manifest file...");

            //Generate XML document
            var manifestDoc = new XmlDocument();

            //
            // rootFilepath is full path of form 'C:\Root\filename.ext' only
            //

            string rootPathUsed = null;
            // A null rootFilepath skips resolution and leaves rootPathUsed null, so every entry
            // gets RootFlag false. A bare name is resolved inside rootFolder, as in
            // MakeTdpFromFolderContents.
            if (rootFilepath != null && !File.Exists(rootFilepath))
            {
                if (rootFilepath == Path.GetFileName(rootFilepath))
                {
                    //Option a - Root file is in Tdp Root foler - search for rootFilepath in Root folder using just the filename (rather than full path)
                    var possibleRootFilepath = Path.Combine(rootFolder, rootFilepath);
                    if (!File.Exists(possibleRootFilepath))
                    {
                        msg = string.Format("Root file '{0}' not found in root folder '{1}'", rootFilepath, rootFolder);
                    }
                    else
                    {
                        rootPathUsed = possibleRootFilepath;
                    }
                }
                else
                {
                    //Option b - Root file is elsewhere - Not allowed due to possible name clashes
                    //  - rootFilepath is full path of form 'C:\Root\MainAppPathForTdp' and is not in 'Root' folder by itself.
                    msg = string.Format("Root file '{0}' not found", rootFilepath);
                }
            }
            else
            {
                rootPathUsed = rootFilepath;
            }

            // The folder check runs last, so its message replaces any root-file message. Without
            // the folder, no manifest is written.
            if (!Directory.Exists(rootFolder))
            {
                msg = string.Format("Root directory '{0}' not found", rootFolder);
            }
            else
            {
                //Root element
                var rootElement = manifestDoc.CreateElement(string.Empty, "TDP_Contents", string.Empty);
                // The root element is appended first, and the declaration is then inserted before
                // it, so the saved document starts with the declaration.
                manifestDoc.AppendChild(rootElement);

                //Header
                var xmlDeclaration = manifestDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
                manifestDoc.InsertBefore(xmlDeclaration, manifestDoc.DocumentElement);
                manifestDoc.DocumentElement.SetAttribute("xmlns:xsd", "http://www.w3.org/2001/XMLSchema");
                manifestDoc.DocumentElement.SetAttribute("xmlns:xsi", "http://www.w3.org/2001/XMLSchema-instance");

                bool foundRootFile = false;
                // Example entry: the file C:\R\sub\a.txt gives <FileEntry Name="sub/a.txt"
                // RootFlag="false" />, using forward slashes.
                foreach (var file in Directory.EnumerateFiles(rootFolder, "*", SearchOption.AllDirectories))
                {
                    //Skip manifest
                    if (string.Compare(Path.GetFileName(file), "manifest.xml", ignoreCase: true) == 0)
                    {
                        //Skip manifest file itself - don't include it in the file list
                    }
                    else
                    {
                        bool isRootFile = false;
                        // As in MakeTdpFromFolderContents, the root file is matched by exact
                        // full-path text. At most one entry gets RootFlag true.
                        if (rootPathUsed != null && string.Compare(rootPathUsed, file, ignoreCase: false) == 0)
                        {
                            foundRootFile = true;
                            isRootFile = true;
                        }

                        //Replace slashes and remove the filepath leading to the root so that we have a valid path (uri) relative to the root, e.g. 'folder/filename.ext'
                        var relativeFilepath = file.Replace(rootFolder + Path.DirectorySeparatorChar, "").Replace('\\', '/');

                        //Create FileEntry
                        var fileElement = manifestDoc.CreateElement(string.Empty, "FileEntry", string.Empty);
                        // Entries follow the order of the file walk, so the order on disk decides
                        // their order in the manifest.
                        rootElement.AppendChild(fileElement);

                        var FNameAttribute = manifestDoc.CreateAttribute("Name");
                        FNameAttribute.Value = relativeFilepath;
                        fileElement.Attributes.Append(FNameAttribute);

                        var FRootFlagAttribute = manifestDoc.CreateAttribute("RootFlag");
                        FRootFlagAttribute.Value = isRootFile ? "true" : "false";
                        fileElement.Attributes.Append(FRootFlagAttribute);
                    }
                }


                //Add root file, if root folder doesn't include it
                if (rootPathUsed != null)
                {
                    // The outside root file is listed at the top level with RootFlag true, under
                    // the name the rename loop chose. The zip builder must reach the same name.
                    if (!foundRootFile)
                    {
                        //Root file isn't in folder, but still needs including, e.g. App-RootFolder\model.exp

                        //
                        //Firstly, check that the root file name when listed at the top-level isn't already taken
                        //Add an incrementing suffix to the filename, if needed.
                        //
                        var xpFilename = Path.GetFileName(rootPathUsed);
                        var dirinfo = Directory.EnumerateFiles(rootFolder, "*", SearchOption.TopDirectoryOnly);

                        // Check if root-file is already at root of zipped TDP - if so clashes would necessitate a different filename
                        var isDifferent = dirinfo.Where(a => string.Compare(Path.GetFileName(a), xpFilename, ignoreCase: false) == 0).Any();
                        if (isDifferent)
                        {
                            // Root file needs to be renamed due to clash, e.g. root-file.fmw would be called root-file_1.fmd

                            int found = 1;
                            do
                            {
                                String newFilename = Path.GetFileNameWithoutExtension(rootPathUsed) + "_" + found + Path.GetExtension(rootPathUsed);
                                bool rename = !dirinfo.Where(a => string.Compare(Path.GetFileName(a), newFilename, ignoreCase: false) == 0).Any();
                                if (rename)
                                {
                                    xpFilename = newFilename;
                                    isDifferent = false;
                                }
                                else
                                {
                                    found++;
                                }
                            } while (isDifferent);
                        }

                        //
                        //Output file XML element
                        //
                        var fileElement = manifestDoc.CreateElement(string.Empty, "FileEntry", string.Empty);
                        rootElement.AppendChild(fileElement);

                        var FNameAttribute = manifestDoc.CreateAttribute("Name");
                        FNameAttribute.Value = xpFilename;
                        fileElement.Attributes.Append(FNameAttribute);

                        var FRootFlagAttribute = manifestDoc.CreateAttribute("RootFlag");
                        FRootFlagAttribute.Value = "true";
                        fileElement.Attributes.Append(FRootFlagAttribute);
                    }
                }

                //Save to writer (ensures encoding is set properly for text file, same as visual studio)
                var writerSettings = new XmlWriterSettings();
                // Encoding.UTF8 writes a byte-order mark. The two-space indent and CRLF line
                // endings only affect layout.
                writerSettings.Encoding = Encoding.UTF8;
                writerSettings.Indent = true;
                writerSettings.IndentChars = "  "; //2 space chars
                writerSettings.NewLineChars = "\r\n";
                writerSettings.WriteEndDocumentOnClose = true;

                // The output path is created or overwritten. When called from Main it lies inside
                // rootFolder.
                using (var writer = XmlWriter.Create(outputManifestXmlFilepath, writerSettings))
                {
                    manifestDoc.Save(writer);
                }
            }

            // Success is judged by the file being on disk. An existing file at the output path
            // therefore also counts.
            result = File.Exists(outputManifestXmlFilepath);

            if (result)
                Console.Write("Ok\r\n");
            else
            {
                Console.Write("Failed\r\n");
                Console.WriteLine("  {0}", msg);
            }

            return result;
        }

        //Parse JSON response from server
        public static void PrintUploadResponseJson(string json)
        {
            // Json.NET's DataSet conversion turns each top-level array of objects into a table.
            // The reply is expected to have a "files" array, and each row is printed with all of
            // its columns.
            DataSet ds = JsonConvert.DeserializeObject<DataSet>(json);
            if (ds != null && ds.Tables.Count > 0)
            {
                // Only the table named files is read. Any other tables in the reply are ignored.
                DataTable dt = ds.Tables["files"];
                foreach (DataRow dr in dt.Rows)
                {
                    Console.WriteLine("Uploaded file info:");
                    foreach (DataColumn dc in dt.Columns)
                        Console.WriteLine("  {0}: {1}", dc.ColumnName, dr[dc]);
                }
            }
        }

        //Upload TDP file
        public static bool UploadTdp(string tdpFilepath, string serverUrl, string userEmail, string userPassword, string folder, bool rememberMe)
        {
            // The timeout is in seconds, defaulting to 100 when the setting is missing,
            // non-numeric or not positive.
            var httpTimeoutSecsString = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout) || httpTimeout <= 0) { httpTimeout = 100; }

            bool result = false;
            try
            {
                //Check file exists
                if (!File.Exists(tdpFilepath))
                {
                    Console.WriteLine("TPD file not found.");
                    return result;
                }

                WebClient client = new WebClient();

                //Get Login
                Cookie[] cookies = null;
                if (!GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies))
                {
                    Console.Write("Can't proceed without signin\n");
                    return false;
                }

                //Upload multi-part form
                Console.Write("Sending file to server ... ");
                // A trailing slash is added only when missing, so a serverUrl with or without one
                // gives the same .../models/upload address.
                string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "models/upload";
                var files = new string[] { tdpFilepath };
                NameValueCollection formFields = new NameValueCollection();
                
                if (folder != null)
                    formFields.Add("UploadFolder", folder);
                else
                    formFields.Add("UploadFolder", "Self");

                string error = null;
                var response = UploadFilesToRemoteUrl(url, "files[]", cookies, files, httpTimeout, ref error, formFields);
                if (error == null)
                {
                    Console.Write("Done\n");
                    PrintUploadResponseJson(response);
                }
                else
                {
                    Console.Write("Fail\n");
                    Console.WriteLine(error);
                }

                // true means the request was sent and no exception escaped. An error text returned
                // by UploadFilesToRemoteUrl is printed but still ends here.
                result = true;
            }
            catch (WebException wex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", wex.Message);
            }
            catch (Exception ex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", ex.Message);
            }

            return result;
        }

        //Upload TDP in chunks
        public static bool UploadTdpInChunks(string tdpFilepath, string serverUrl, string userEmail, string userPassword, string folder, string folderTarget, string config, string[] reqOutputs, List<KeyValuePair<string, string>> suppliedFormData)
        {
            // The chunk size defaults to 52428800 bytes, which is 50 × 1024 × 1024, when the
            // setting is missing, non-numeric or not positive.
            var chunkSizeBytesString = ConfigurationManager.AppSettings["ChunkSizeBytes"];
            long chunkSizeBytes = -1;
            if (!long.TryParse(chunkSizeBytesString, out chunkSizeBytes) || chunkSizeBytes <= 0) { chunkSizeBytes = 52428800; }

            var httpTimeoutSecsString = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout) || httpTimeout <= 0) { httpTimeout = 100; }

            bool result = false;
            try
            {
                //Check file exists
                if (!File.Exists(tdpFilepath))
                {
                    Console.WriteLine("TPD file not found.");
                    return result;
                }

                //Get Login
                Cookie[] cookies = null;
                if (!GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies))
                {
                    Console.Write("Can't proceed without signin\n");
                    return false;
                }

                var fInfo = new FileInfo(tdpFilepath);
                // The chunk count is rounded up. For example, a 120 MiB file with 50 MiB chunks
                // gives 2.4, so 3 chunks. An empty file gives 0 chunks, so nothing is sent and the
                // method still returns true.
                int chunks = Convert.ToInt32( Math.Ceiling( (double)fInfo.Length / (double)(chunkSizeBytes) ));

                string error;

                // One chunk goes as an ordinary multipart upload of the whole file, with the same
                // fields as the chunked path except StartTime.
                if (chunks == 1)
                {
                    Console.Write("Sending file to server ... ");
                    string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "models/upload";
                    var files = new string[] { tdpFilepath };
                    NameValueCollection formFields = new NameValueCollection();

                    if (folder != null)
                        formFields.Add("UploadFolder", folder);
                    else
                        formFields.Add("UploadFolder", "Self");

                    if (folderTarget != null)
                    { 
                        // The folder is matched without regard to case, as in the chunked path.
                        if (string.Compare(folder, "User", true) == 0)
                            formFields.Add("UploadToUser", folderTarget);
                        else if (string.Compare(folder, "Project", true) == 0)
                            formFields.Add("UploadToProject", folderTarget);
                    }

                    if (reqOutputs != null) //AdditionalOutput optional
                    {
                        foreach (var output in reqOutputs)
                            formFields.Add("AdditionalOutput", output);
                    }

                    if (suppliedFormData != null) //Any other information
                    {
                        foreach (var kvp in suppliedFormData)
                            formFields.Add(kvp.Key, kvp.Value);
                    }

                    if (config != null)
                        formFields.Add("Config", config);

                    error = null;
                    var response = UploadFilesToRemoteUrl(url, "files[]", cookies, files, httpTimeout, ref error, formFields);

                    if (error == null)
                    {
                        Console.Write("Done\n");
                        PrintUploadResponseJson(response);
                    }
                    else
                    {
                        Console.Write("Fail\n");
                        Console.WriteLine(error);
                    }
                }
                else if (chunks > 1)
                {
                    //Create time string
                    string startTime = ((DateTime.Now - DateTime.MinValue).TotalSeconds).ToString();

                    // startTime is the number of seconds since DateTime.MinValue, written as text
                    // and computed once. Every chunk of this upload carries the same value.
                    Console.WriteLine("TDP is larger than our 'ChunkSizeBytes' value (see app config)");
                    Console.WriteLine("Will send file to server in {0} chunks", chunks);

                    for (int i = 0; i < chunks; i++)
                    {
                        long size = chunkSizeBytes;
                        // i is promoted to long before the multiply, so offsets past 2 GB do not
                        // overflow.
                        long from = i * size;
                        if (i == chunks - 1) //last one is the remainder
                        {
                            size = fInfo.Length - from;
                        }
                        // The end offset is inclusive. Example: with size 100 and a 250-byte file,
                        // the chunks are 0-99, 100-199 and 200-249, the last one taking the
                        // remainder of 50.
                        long to = from + size - 1;

                        Console.Write("Sending file chunk {0} to server ... ", i + 1);
                        string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "models/upload";

                        NameValueCollection formFields = new NameValueCollection();
                        if (folder != null)
                            formFields.Add("UploadFolder", folder);
                        else
                            formFields.Add("UploadFolder", "Self");

                        if (folderTarget != null)
                        {
                            if (string.Compare(folder, "User", true)==0)
                                formFields.Add("UploadToUser", folderTarget);
                            else if (string.Compare(folder, "Project", true) == 0)
                                formFields.Add("UploadToProject", folderTarget);
                        }

                        if (reqOutputs != null) //AdditionalOutput optional
                        {
                            foreach (var output in reqOutputs)
                                formFields.Add("AdditionalOutput", output);
                        }

                        if (suppliedFormData != null) //Any other information
                        {
                            foreach (var kvp in suppliedFormData)
                                formFields.Add(kvp.Key, kvp.Value);
                        }

                        if (config != null)
                            formFields.Add("Config", config);

                        // StartTime is the only field that differs from the single-request path.
                        // It is identical across the chunks of one upload.
                        formFields.Add("StartTime", startTime);

                        // Scale up timeout for last chunk because server is slow
                        int httpTimeoutSecs = httpTimeout;
                        // Example: with the default 100 seconds, the last chunk gets 1000 seconds.
                        if (i == chunks - 1)
                        {
                            httpTimeoutSecs = httpTimeoutSecs * 10;
                        }

                        error = null;
                        var response = UploadFileChunkToRemoteUrl(url, "files[]", cookies, tdpFilepath, from, to, fInfo.Length, httpTimeoutSecs, ref error, formFields);

                        // A failed chunk is printed, and the loop still sends the rest. The
                        // method's result does not reflect per-chunk errors.
                        if (error == null)
                        {
                            Console.Write("Done\n");
                        }
                        else
                        {
                            Console.Write("Fail\n");
                            Console.WriteLine(error);
                        }

                        // Only the final chunk's reply is printed as upload info. Replies to
                        // earlier chunks are discarded.
                        if((i+1) == chunks) // last one has the response
                        {
                            PrintUploadResponseJson(response);
                        }
                    }
                    Console.WriteLine("File upload completed");
                }

                // Reached once every request has been attempted without an exception escaping.
                result = true;
            }
            catch (WebException wex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", wex.Message);

                // For a 4xx or 5xx reply, the body is read to show the server's own explanation,
                // either as JSON or as raw text.
                if (wex.Response != null)
                {
                    var httpResponse = (HttpWebResponse)wex.Response;
                    var responseCode = (int)httpResponse.StatusCode;
                    if (400 <= responseCode && responseCode <= 599) //Client or Server error
                    {
                        // Attempt to get a useful message from the server
                        string serverResponseRaw = null;
                        using (var stream = new StreamReader(wex.Response.GetResponseStream()))
                        {
                            serverResponseRaw = stream.ReadToEnd();
                        }
                        bool printedServerResponse = false;
                        try
                        {
                            // JObject.Parse throws JsonReaderException for a body that is not
                            // JSON, and the catch below turns that into printing the raw body.
                            var serverJson = JObject.Parse(serverResponseRaw);

                            if (serverJson != null)
                            {
                                // The expected shape is
                                // {"files":[{"infoMsg":...,"errorMsg":...}]}. Only the first
                                // object in files is read.
                                var filesArray = serverJson.Property("files").Value.Value<JArray>();
                                var data = filesArray.Values<JObject>().FirstOrDefault();
                                string infoMsg = null;
                                string errorMsg = null;

                                var eMsgProp = data.Property("infoMsg");
                                if (eMsgProp != null)
                                    infoMsg = eMsgProp.Value.Value<string>();
                                var mMsgProp = data.Property("errorMsg");
                                if (mMsgProp != null)
                                    errorMsg = mMsgProp.Value.Value<string>();

                                if (!string.IsNullOrWhiteSpace(infoMsg))
                                    Console.WriteLine("Server Info Message: {0}", infoMsg);
                                if (!string.IsNullOrWhiteSpace(errorMsg))
                                    Console.WriteLine("Server Error Message: {0}", errorMsg);

                                // The raw body is not printed when either property exists, even if
                                // it was blank and nothing was printed for it.
                                if (infoMsg!=null || errorMsg!=null)
                                    printedServerResponse = true;
                            }
                        }
                        catch(JsonReaderException)
                        {
                            //Wasn't json that was returned
                            printedServerResponse = false;
                        }

                        // Printed when the body was not JSON or had neither message property.
                        // Write adds no newline.
                        if (!printedServerResponse && serverResponseRaw != null)
                            Console.Write("Server Response: {0}", serverResponseRaw);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", ex.Message);
            }

            return result;
        }



        //Upload EXP file
        public static bool UploadExp(string expFilepath, string serverUrl, string userEmail, string userPassword, string expName, string expDesc, string expType, string[] reqOutputs, KeyValuePair<string, string>[] properties)
        {
            // Unlike the TDP uploads, a numeric setting is used as given. Only a missing or
            // non-numeric value falls back to 100 seconds.
            var httpTimeoutSecsString = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout)) { httpTimeout = 100; }

            bool result = false;
            try
            {
                //Check file exists
                if (!File.Exists(expFilepath))
                {
                    Console.WriteLine("Exp file not found.");
                    return result;
                }

                //Get Login
                Cookie[] cookies = null;
                if (!GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies))
                {
                    Console.Write("Can't proceed without signin\n");
                    return false;
                }

                var fInfo = new FileInfo(expFilepath);

                Console.Write("Sending file to server ... ");
                // Experiences are posted to the Experiences endpoint as a single multipart
                // request. There is no chunking, so the whole file is buffered in memory.
                string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "Experiences";
                var files = new string[] { expFilepath };

                NameValueCollection formFields = new NameValueCollection();
                if (expName != null)
                    formFields.Add("Name", expName);
                if (expDesc != null)
                    formFields.Add("Description", expDesc);
                if (expType != null)
                    formFields.Add("Type", expType);

                if (reqOutputs != null) //AdditionalOutput optional
                {
                    foreach (var output in reqOutputs)
                        formFields.Add("AdditionalOutput", output);
                }

                // Property pairs become form fields under their own names, so a property named
                // like a built-in field, such as Name, adds a second value for it.
                if (properties != null) //Any other information
                {
                    foreach (var kvp in properties)
                        formFields.Add(kvp.Key, kvp.Value);
                }

                string error = null;
                var response = UploadFilesToRemoteUrl(url, "files[]", cookies, files, httpTimeout, ref error, formFields);

                if (error == null)
                {
                    Console.Write("Done\n");
                    PrintUploadResponseJson(response);
                }
                else
                {
                    Console.Write("Fail\n");
                    Console.WriteLine(error);
                }


                // As in UploadTdp, true only means no exception escaped. A returned error text has
                // already been printed above.
                result = true;
            }
            catch (WebException wex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", wex.Message);
            }
            catch (Exception ex)
            {
                Console.Write("Fail\n");
                Console.WriteLine("  Exception: {0}", ex.Message);
            }

            return result;
        }


        /// <summary>
        /// GETs url, writes the decompressed body into desinationStream, and sets filename from a
        /// Content-Disposition header if there is one. It returns true only when the body was
        /// copied. Otherwise it returns false and puts a message in error.
        /// </summary>
        public static bool SentHttpGetRequestSaveContentToStream(Stream desinationStream, ref string filename, string url, Cookie[] cookies, ref string error, string accept = null, string acceptEncoding = null)
        {
            var httpTimeoutSecsString = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout)) { httpTimeout = 100; }

            bool success = false;

            try
            {
                // A read-only destination is rejected before any request is made.
                if (desinationStream.CanWrite)
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.Method = "GET";
                    if (accept != null)
                        request.Accept = accept;
                    // Only gzip and deflate are decoded below, and the callers in this file ask
                    // for exactly those.
                    if (!string.IsNullOrWhiteSpace(acceptEncoding))
                        request.Headers.Add(HttpRequestHeader.AcceptEncoding, acceptEncoding);
                    if(cookies != null)
                    {
                        request.CookieContainer = new CookieContainer();
                        // Adding with the request URI lets the container accept each cookie and
                        // send it to this address.
                        foreach(var cookie in cookies)
                            request.CookieContainer.Add(new Uri(url), cookie);
                    }
                    request.Timeout = httpTimeout * 1000;

                    //Get response
                    Task<WebResponse> responseTask = request.GetResponseAsync();
                    // Wait wraps a failed request, including an HTTP error status, in an
                    // AggregateException. The general catch below reports it with that exception's
                    // message.
                    responseTask.Wait();

                    using (WebResponse response = responseTask.Result)
                    {
                        try
                        {
                            // HttpWebRequest leaves the body compressed unless
                            // AutomaticDecompression is set, which it is not here. So the stream
                            // is wrapped by hand according to Content-Encoding.
                            Stream responseStream = response.GetResponseStream();

                            // Decompress as needed
                            string encoding = response.Headers.Get("Content-Encoding");

                            //Decompress if required
                            if (string.Compare(encoding, "gzip", ignoreCase: true) == 0)
                                responseStream = new System.IO.Compression.GZipStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                            else if (string.Compare(encoding, "deflate", ignoreCase: true) == 0)
                                responseStream = new System.IO.Compression.DeflateStream(responseStream, System.IO.Compression.CompressionMode.Decompress);
                            
                            //Copy to outgoing stream
                            responseStream.CopyTo(desinationStream);

                            //get file through content-disp, e.g. application/force-download contentdisp` attachment; filename="fwm2csv_14.17.0.22_cb51826_2017-12-16r15-20_to_fwm2csv_14.17.0.23_f1593a2_2017-12-16r15-20.fmw"
                            if (response.Headers.AllKeys.Where(a => a == "Content-Disposition").Any())
                            {
                                // The header is read only when present. filename keeps its
                                // incoming value otherwise.
                                string attachment = response.Headers["Content-Disposition"];
                                // Quotes around the name are optional. For example, 'attachment;
                                // filename="list.xml"' and 'attachment; filename=list.xml' both
                                // give list.xml.
                                Regex r = new Regex(".*filename=\"?([^\"]+)\"?.*");
                                Match m = r.Match(attachment);
                                if (m.Success)
                                    filename = m.Groups[1].Value;
                            }

                            success = true;
                        }
                        catch (WebException wex)
                        {
                            if (wex.Status == WebExceptionStatus.SendFailure)
                            {
                                HttpWebResponse webresponse = (HttpWebResponse)wex.Response;
                                error = string.Format("Errorcode: {0}", Convert.ToInt32(webresponse.StatusCode));
                            }
                            else
                            {
                                error = string.Format("Error: {0}", wex.Status);
                            }
                        }
                    }
                }
                else
                {
                    error = "Can't write to stream";
                }
            }
            catch (WebException wex)
            {
                error = string.Format("Exception: {0}", wex.Message);
            }
            catch (Exception ex)
            {
                error = string.Format("Exception: {0}", ex.Message);
            }


            return success;
        }

        /// <summary>
        /// Blocks until IsReady reports true, printing one status line per attempt and sleeping 5
        /// seconds between attempts. There is no limit on the number of attempts. An exception from
        /// IsReady is not caught here, so it ends the wait.
        /// </summary>
        public static void WaitForStartup(string serverUrl)
        {
            Console.WriteLine("Checking server status");
            bool ready = false;
            // Only a reply that arrives but is not ready leads to another attempt, for example a
            // redirect to an error page while the server starts.
            while (!ready)
            {
                ready = IsReady(serverUrl);
                Console.WriteLine(" ({0}) {1}", DateTime.Now.ToString(), (ready ? "Ok" : "Starting up"));
                if (!ready)
                    System.Threading.Thread.Sleep(new TimeSpan(hours: 0, minutes: 0, seconds: 5));
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Sends a plain GET to the server URL without cookies. The server counts as ready only for
        /// a 200 reply whose final address, after any redirects, is not under /Error/.
        /// </summary>
        public static bool IsReady(string serverUrl)
        {
            var httpTimeoutSecsString = System.Configuration.ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout)) { httpTimeout = 100; }

            bool success = false;

            // serverUrl itself is requested, with nothing appended.
            var request = (HttpWebRequest)WebRequest.Create(serverUrl);
            request.Method = "GET";
            request.Timeout = httpTimeout * 1000;

            //Get response
            Task<WebResponse> responseTask = request.GetResponseAsync();
            // A refused connection or an error status throws an AggregateException out of Wait.
            // This method does not return false in those cases.
            responseTask.Wait();
            
            using (HttpWebResponse response = (HttpWebResponse)responseTask.Result)
            {
                // HttpWebRequest follows redirects by default, so ResponseUri is the last address
                // reached. A start-up redirect to /Error/... therefore counts as not ready.
                if (response.StatusCode == HttpStatusCode.OK && !response.ResponseUri.LocalPath.StartsWith("/Error/", StringComparison.InvariantCultureIgnoreCase))
                    success = true;
            }

            return success;
        }


        //Sign into TVP Server and return cookies in success
        public static bool GetSignInCookies(string serverUrl, string userEmail, string userPassword, ref Cookie[] signInCookies)
        {
            // Posts the email and password as a URL-encoded form to signin, then builds Cookie
            // objects from the Set-Cookie header of the reply. It returns true only for a 200
            // reply with at least one non-empty cookie, and signInCookies is set only when cookies
            // were found.
            var httpTimeoutSecsString = ConfigurationManager.AppSettings["HttpTimeoutSeconds"];
            int httpTimeout = 100;
            if (!int.TryParse(httpTimeoutSecsString, out httpTimeout)) { httpTimeout = 100; }

            bool result = false;
            Console.Write("Signing to server ... ");

            // The URL is joined the same way as the upload URLs, adding a slash only when
            // serverUrl lacks one.
            string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "signin";
            NameValueCollection formFields = new NameValueCollection();
            formFields.Add("Email", userEmail);
            formFields.Add("Password", userPassword);

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

            // Keys and values are percent-encoded and joined with '&'. For example, a password
            // 'p&q' is sent as 'Password=p%26q', and a null value is sent as empty.
            var parameters = new StringBuilder();
            string join = "&";
            int count = 0;
            foreach (var key in formFields.AllKeys)
            {
                var values = formFields.GetValues(key);
                foreach (var value in values)
                {
                    if (count > 0)
                        parameters.Append(join);
                    parameters.AppendFormat("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(value ?? ""));
                    count++;
                }
            }

            // ASCII is enough because percent-encoding leaves only ASCII characters.
            var bytes = Encoding.ASCII.GetBytes(parameters.ToString());
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = bytes.Length;
            using (Stream stream = req.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }

            req.Timeout = httpTimeout * 1000;
            // A non-2xx reply throws a WebException out of GetResponse to the caller. The checks
            // below see only successful replies.
            HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

            NameValueCollection headers = new NameValueCollection();
            // All Set-Cookie headers come back as a single string, which SplitSetCookieString
            // separates again.
            var setcookieString = resp.Headers.Get("Set-Cookie"); //collapsed into one header with ', '
            var cookieStrings = Program.SplitSetCookieString(setcookieString); //array of cookie strings (to cope with expires= values that contain "comas" with date by converting them back.)

            // A reply without cookies counts as a failed sign-in. Its body is printed, because it
            // usually explains the failure.
            if (cookieStrings.Length == 0)
            {
                Console.Write("Fail\n");
                string contents = null;
                using (Stream stream = resp.GetResponseStream())
                {
                    using (StreamReader respReader = new StreamReader(stream))
                    {
                        contents = respReader.ReadToEnd();
                    }
                }
                Console.WriteLine(contents);
                return result;
            }
            else
            {
                Console.Write("Done\n");
                //get sign in cookies
                List<Cookie> cookies = new List<Cookie>();

                foreach(var cString in cookieStrings)
                {
                    var thecookie = Program.ParseCookieStringAsCookie(cString, domainUrl: serverUrl);

                    // Cookies with an empty value are dropped, so cookies the server clears do not
                    // count toward a successful sign-in.
                    if (thecookie != null && !string.IsNullOrWhiteSpace(thecookie.Value))
                        cookies.Add(thecookie);
                }
                signInCookies = cookies.ToArray();
                // Even with cookies present, only a 200 status counts as signed in.
                result = resp.StatusCode == HttpStatusCode.OK && signInCookies.Length > 0;
            }

            return result;
        }


        //Get General configs from server
        public static bool GetConfigsFromServer(string serverUrl, string userEmail, string userPassword, string saveToFilePath)
        {
            // Signs in, downloads the process-config listing as XML, and saves the raw bytes if a
            // path is given. It then prints Id, Name, Description and OptionsString for each
            // config.
            Cookie[] cookies = null;
            var success = GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies);
            if (!success) return false;

            string accept = null;
            string acceptEncoding = "gzip, deflate";
            string error = null;

            string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "FileConversion/TpmProcessConfigs";
            // The whole reply is held in memory so it can be both saved and parsed.
            using (MemoryStream dstStream = new MemoryStream())
            {
                string filename = null;
                bool requestSuccess = SentHttpGetRequestSaveContentToStream(dstStream, ref filename, url, cookies, ref error, accept, acceptEncoding);
                // The stream is rewound after the download wrote to it, so the save and the parse
                // read from the start.
                dstStream.Position = 0;
                if (requestSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(saveToFilePath))
                    {
                        // The file gets the decompressed XML exactly as received, and
                        // FileMode.Create replaces an existing file.
                        using (var fileStream = new FileStream(saveToFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            dstStream.CopyTo(fileStream);
                            // Rewound again after the copy so XDocument.Load sees the whole
                            // document.
                            dstStream.Position = 0;
                            Console.WriteLine("Saved config listing to '{0}'", saveToFilePath);
                        }
                    }

                    var xDoc = default(XDocument);
                    if (error == null)
                    {
                        try
                        {
                            xDoc = XDocument.Load(dstStream);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            Console.WriteLine("Failed to parse XML: {0}", error);
                            return false;
                        }

                        Console.WriteLine();
                        Console.WriteLine("Configs:");
                        // Two element layouts are accepted, and a listing may match either or both
                        // paths.
                        string[] xpaths = new string[2] { "//ArrayOfTpmProcessConfiguration/TpmProcess", "//ArrayOfTpmProcessConfiguration/TpmProcessConfiguration" };
                        foreach (string xpath in xpaths)
                        {
                            foreach (var config in xDoc.XPathSelectElements(xpath))
                            {
                                // Each config element must have Id, Name, Description and
                                // OptionsString children, because each is read directly.
                                var Id = config.Element("Id").Value;
                                var Name = config.Element("Name").Value;
                                var Desc = config.Element("Description").Value;
                                var OptStr = config.Element("OptionsString").Value;

                                Console.WriteLine();
                                Console.WriteLine(" {0}", Id);
                                Console.WriteLine(" Name: {0}", Name);
                                Console.WriteLine(" Desc: {0}", Desc);
                                Console.WriteLine(" Options: {0}", OptStr);
                            }
                        }
                    }
                }
            }

            // true is returned even when the listing request itself failed. Only a failed sign-in
            // or unreadable XML gives false.
            return true;
        }


        //Get Projects from server
        public static bool GetProjectsFromServer(string serverUrl, string userEmail, string userPassword, bool canWriteOnly, bool includeCommonAndUser, string saveToFilePath)
        {
            // Signs in, requests the project listing with optional filters, saves the raw XML if
            // asked, and prints each project.
            Cookie[] cookies = null;
            var success = GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies);
            if (!success) return false;

            string accept = null;
            string acceptEncoding = "gzip, deflate";
            string error = null;

            // includeCommonAndUser adds IncludeCommon and IncludeUser, and canWriteOnly adds
            // Permission=ReadWrite.
            var qfields = new List<KeyValuePair<string, string>>();
            if(includeCommonAndUser)
            {
                qfields.Add(new KeyValuePair<string, string>("IncludeCommon", "true"));
                qfields.Add(new KeyValuePair<string, string>("IncludeUser", "true"));
            }
            if(canWriteOnly)
            {
                qfields.Add(new KeyValuePair<string, string>("Permission", "ReadWrite"));
            }

            var qs = new StringBuilder();
            foreach(var field in qfields)
            {
                // The first field gets '?' and the rest '&'. With both options on, the result is
                // '?IncludeCommon=true&IncludeUser=true&Permission=ReadWrite'.
                qs.AppendFormat("{0}{1}={2}", (qs.Length > 0 ? "&" : "?"), Uri.EscapeDataString(field.Key), Uri.EscapeDataString(field.Value));
            }
            var fullqs = qs.ToString();

            // With no filters the query string is empty, so plain .../Projects is requested.
            string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "Projects";
            if (fullqs != null)
                url += fullqs;


            using (MemoryStream dstStream = new MemoryStream())
            {
                string filename = null;
                bool requestSuccess = SentHttpGetRequestSaveContentToStream(dstStream, ref filename, url, cookies, ref error, accept, acceptEncoding);
                dstStream.Position = 0;
                if (requestSuccess )
                {
                    if(!string.IsNullOrWhiteSpace(saveToFilePath))
                    {
                        using (var fileStream = new FileStream(saveToFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            dstStream.CopyTo(fileStream);
                            dstStream.Position = 0;
                            Console.WriteLine("Saved project listing to '{0}'", saveToFilePath);
                        }
                    }
                    
                    var xDoc = default(XDocument);
                    if (error == null)
                    {
                        try
                        {
                            xDoc = XDocument.Load(dstStream);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            Console.WriteLine("Failed to parse XML: {0}", error);
                            return false;
                        }
                        
                        Console.WriteLine();
                        Console.WriteLine("Projects:");
                        string[] xpaths = new string[2] { "//ArrayOfProject/Project", "//Projects/Project" };
                        foreach (string xpath in xpaths)
                        {
                            foreach (var fmt in xDoc.XPathSelectElements(xpath))
                            {
                                var Id = fmt.Element("Id").Value;
                                var Name = fmt.Element("Name").Value;
                                var Desc = fmt.Element("Description").Value;
                                // ModelCount must be an integer, or long.Parse throws. Every
                                // project element needs all six children.
                                var ModelCount = long.Parse(fmt.Element("ModelCount").Value);
                                var Permission = fmt.Element("Permission").Value;
                                var Type = fmt.Element("FolderType").Value;

                                Console.WriteLine();
                                Console.WriteLine(" {0}", Id);
                                Console.WriteLine(" Name: {0}", Name);
                                Console.WriteLine(" Desc: {0}", Desc);
                                Console.WriteLine(" ModelCount: {0}", ModelCount);
                                Console.WriteLine(" Permission: {0}", Permission);
                                if (Type != null)
                                    Console.WriteLine(" FolderType: {0}", Type);
                            }
                        }
                    }
                }
            }

            // As for configs, true is returned unless sign-in or XML parsing failed.
            return true;
        }

        //Get Input Formats from server
        public static bool GetInputFormatsFromServer(string serverUrl, string userEmail, string userPassword, string saveToFilePath)
        {
            // Signs in, fetches the input-format listing, saves it if a path is given, and prints
            // each format's name and optional description.
            Cookie[] cookies = null;
            var success = GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies);
            if (!success) return false;

            string accept = null;
            string acceptEncoding = "gzip, deflate";
            string error = null;

            string queryString = null;

            string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "FileConversion/InputFormats";
            if (queryString != null)
                url += queryString;


            using (MemoryStream dstStream = new MemoryStream())
            {
                string filename = null;
                bool requestSuccess = SentHttpGetRequestSaveContentToStream(dstStream, ref filename, url, cookies, ref error, accept, acceptEncoding);
                dstStream.Position = 0;
                if (requestSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(saveToFilePath))
                    {
                        using (var fileStream = new FileStream(saveToFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            dstStream.CopyTo(fileStream);
                            dstStream.Position = 0;
                            Console.WriteLine("Saved format listing to '{0}'", saveToFilePath);
                        }
                    }

                    var xDoc = default(XDocument);
                    if (error == null)
                    {
                        try
                        {
                            xDoc = XDocument.Load(dstStream);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            Console.WriteLine("Failed to parse XML: {0}", error);
                            return false;
                        }

                        Console.WriteLine();
                        Console.WriteLine("Input formats:");
                        foreach (var fmt in xDoc.XPathSelectElements("//InputFormats/Format"))
                        {
                            var Name = fmt.Element("Name").Value;
                            // Description is optional here, unlike the config and project
                            // listings, and blank descriptions are not printed.
                            var Desc = fmt.Element("Description") != null ? fmt.Element("Description").Value : null;

                            Console.WriteLine();
                            Console.WriteLine(" Name: {0}", Name);
                            if (!string.IsNullOrWhiteSpace(Desc))
                            {
                                Console.WriteLine(" Desc: {0}", Desc);
                            }
                        }

                        // Unlike the config and project listings, true is returned only after the
                        // XML was parsed and listed.
                        return true;
                    }                    
                }
            }

            // Reached when the download failed, so a failed request counts as failure for format
            // listings.
            return false;
        }

        //Get Output Formats from server
        public static bool GetOutputFormatsFromServer(string serverUrl, string userEmail, string userPassword, string saveToFilePath)
        {
            // Same steps as GetInputFormatsFromServer, except it uses the OutputFormats endpoint
            // and the OutputFormats/Format elements.
            Cookie[] cookies = null;
            var success = GetSignInCookies(serverUrl, userEmail, userPassword, ref cookies);
            if (!success) return false;

            string accept = null;
            string acceptEncoding = "gzip, deflate";
            string error = null;

            string queryString = null;

            string url = serverUrl + (serverUrl.EndsWith("/") ? "" : "/") + "FileConversion/OutputFormats";
            if (queryString != null)
                url += queryString;


            using (MemoryStream dstStream = new MemoryStream())
            {
                string filename = null;
                bool requestSuccess = SentHttpGetRequestSaveContentToStream(dstStream, ref filename, url, cookies, ref error, accept, acceptEncoding);
                dstStream.Position = 0;
                if (requestSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(saveToFilePath))
                    {
                        using (var fileStream = new FileStream(saveToFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                        {
                            dstStream.CopyTo(fileStream);
                            dstStream.Position = 0;
                            Console.WriteLine("Saved format listing to '{0}'", saveToFilePath);
                        }
                    }

                    var xDoc = default(XDocument);
                    if (error == null)
                    {
                        try
                        {
                            xDoc = XDocument.Load(dstStream);
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            Console.WriteLine("Failed to parse XML: {0}", error);
                            return false;
                        }

                        Console.WriteLine();
                        Console.WriteLine("Output formats:");
                        foreach (var fmt in xDoc.XPathSelectElements("//OutputFormats/Format"))
                        {
                            var Name = fmt.Element("Name").Value;
                            var Desc = fmt.Element("Description") != null ? fmt.Element("Description").Value : null;
                            
                            Console.WriteLine();
                            Console.WriteLine(" Name: {0}", Name);
                            if (!string.IsNullOrWhiteSpace(Desc))
                            {
                                Console.WriteLine(" Desc: {0}", Desc);
                            }
                        }

                        return true;
                    }
                }
            }

            return false;
        }
        

        /// <summary>
        /// Collects the argument that follows each exact, case-sensitive occurrence of label.
        /// Example: [x, /Output, pdf, /Output, png] gives [pdf, png]. A label in the last position
        /// has no value and is ignored.
        /// </summary>
        public static string[] GetArgValues(string[] args, string label)
        {
            List<int> idx = new List<int>();
            int start = 0;
            int index = 0;
            while (index != -1)
            {
                // Searching from one past the last match finds each occurrence once. A value that
                // equals the label is itself found as a label later.
                index = Array.IndexOf(args, label, start);
                if (index != -1)
                {
                    // Only a label with a following argument is kept, so the returned array may be
                    // shorter than the number of occurrences.
                    if ((index + 1) < args.Length) //Don't save matches at the end of array or with out corresponding value
                        idx.Add(index + 1);
                    start = index + 1;
                }
            }
            
            string[] values = new string[idx.Count];
            for (int k = 0; k < idx.Count; k++)
            {
                values[k] = args[idx[k]];
            }

            return values;
        }

        /// <summary>
        /// Pairs the nth name with the nth value. Example: '/PropName A /PropName B /PropValue 1'
        /// gives only A=1, because the shorter list sets the count.
        /// </summary>
        public static KeyValuePair<string, string>[] GetArgValues(string[] args, string labelName, string labelValue)
        {
            var values1 = GetArgValues(args, labelName);
            var values2 = GetArgValues(args, labelValue);

            // Pairing is by order of appearance, not by being next to each other, so names and
            // values may be grouped separately.
            int count = Math.Min(values1.Length, values2.Length);
            KeyValuePair<string, string>[] output = new KeyValuePair<string, string>[count];
            for (int k=0; k<count; k++)
            {
                output[k] = new KeyValuePair<string, string>(values1[k], values2[k]);
            }

            return output;
        }

        /// <summary>
        /// Supplies assemblies the runtime cannot find by loading their bytes from this program's
        /// Properties.Resources. It is attached to AssemblyResolve in Main.
        /// </summary>
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // We attempt to see if we have the requested assembly (dll) as a local assembly resource

            //Get default name space resources
            string RestNameSpace = Assembly.GetExecutingAssembly().EntryPoint.DeclaringType.Namespace;

            //String to hold the final replacement of '.' with '_'
            string finalAssemblyToLoad = "";

            // Split the AssemblyName into multiple lines to provide easy debugging in future.
            var requestedAssembly = args.Name;
            // Keeps only the simple name and turns dots into underscores. For example,
            // 'Newtonsoft.Json, Version=...' becomes the resource name Newtonsoft_Json.
            string install1 = requestedAssembly.Contains(",") ? requestedAssembly.Substring(0, requestedAssembly.IndexOf(',')) : requestedAssembly.Replace(".dll", "");
            // Dots become underscores because that is how the resource names are looked up here.
            finalAssemblyToLoad = install1.Replace(".", "_");

            // Let's find other dlls which are resource files except .resource1
            if (finalAssemblyToLoad.EndsWith("_resources"))
            {
                    // Satellite resource assembly requests end in _resources after the change.
                    // Returning null leaves them to the runtime's normal handling.
                    return null;
            }


            //Now we load the resources
            ResourceManager rm = new ResourceManager(RestNameSpace
              + ".Properties.Resources", Assembly.GetExecutingAssembly());

            //Load the requested assembly.
            byte[] bytes = (byte[])rm.GetObject(finalAssemblyToLoad);
            
            // The assembly is loaded from a byte array, so no file on disk is needed for it.
            return Assembly.Load(bytes);
        }

        /// <summary>
        /// Reads the linker timestamp from the PE header of the assembly's file and returns it
        /// converted from UTC to target, or to the local zone when target is null.
        /// </summary>
        public static DateTime GetLinkerTime(Assembly assembly, TimeZoneInfo target = null)
        {
            var filePath = assembly.Location;
            // In the PE format, the 4 bytes at offset 60 hold the offset of the PE signature. The
            // timestamp lies 8 bytes after that, following the 4-byte signature, the 2-byte
            // machine type and the 2-byte section count.
            const int c_PeHeaderOffset = 60;
            const int c_LinkerTimestampOffset = 8;

            var buffer = new byte[2048];
            
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                stream.Read(buffer, 0, 2048);

            // The header is expected within the first 2048 bytes read into the buffer.
            var offset = BitConverter.ToInt32(buffer, c_PeHeaderOffset);
            // The value is a count of seconds since the Unix epoch, stored as a 32-bit integer.
            var secondsSince1970 = BitConverter.ToInt32(buffer, offset + c_LinkerTimestampOffset);
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            // For example, a stored value of N gives the epoch plus N seconds, in UTC.
            var linkTimeUtc = epoch.AddSeconds(secondsSince1970);

            var tz = target ?? TimeZoneInfo.Local;
            // The conversion needs a UTC time, which is why the epoch has DateTimeKind.Utc.
            var localTime = TimeZoneInfo.ConvertTimeFromUtc(linkTimeUtc, tz);

            return localTime;
        }

        /// <summary>
        /// Builds the filename parameter for Content-Disposition. Control characters 0-31 are
        /// removed and any character above 127 becomes '_', so the header carries only ASCII.
        /// </summary>
        public static string CreateContentDispositionFilenameParameterValue(string filename)
        {
            var retVal = "";
            //Filter out control chars
            filename = string.Join("", filename.Where(a => (short)a > 31).ToArray()).ToString(); //control char 0 - 31 now filtered out
            // Character 127 stays as it is. Only characters above it count as non-ASCII.
            var nonANSI = filename.Where(a => ((short)a) > 127).Any();
            if (nonANSI) //Or use filename*, http://tools.ietf.org/html/rfc6266#section-4.3
            {
                // Example: 'réport.tdp' becomes 'r_port.tdp', which gives filename="r_port.tdp".
                var output = string.Join("", filename.Select(a => ((short)a >= 32 && (short)a < 128) ? a : '_').ToArray()).ToString();
                // Allow UTF-8 filenames in the header via filename*
                bool useFilenameStar = false; // not all browsers use this, and often don't recode to utf-8...
                // The flag is fixed at false, so only the plain filename form is produced. The
                // filename* branch is kept for reference.
                if (useFilenameStar)
                {
                    var utfoutput = string.Join("", filename.Select(c => {
                        var s = "" + c;
                        if ((short)c > 127)
                        {
                            var bytes = Encoding.UTF8.GetBytes(s);
                            // Each non-ASCII character is percent-encoded from its UTF-8 bytes.
                            // For example, 'é' gives the bytes C3 A9 and becomes %C3%A9. These
                            // bytes are all 0x80 or higher, so "X" always yields two hex digits.
                            s = string.Join("", bytes.Select(b => "%" + b.ToString("X")).ToArray()).ToString();
                        }
                        return s;
                    }).ToArray()).ToString();

                    retVal = string.Format("filename=\"{0}\"; filename*=UTF-8''{1}", output, utfoutput);
                }
                else
                {
                    // The quoted form carries the ASCII-only name built above.
                    retVal = string.Format("filename=\"{0}\"", output);
                }
            }
            else
            {
                retVal = string.Format("filename=\"{0}\"", filename);
            }

            return retVal;
        }
    }
}
