/*
 * Runs as a chained installer step that receives a transaction handle and an MSI path as
 * arguments. It copies the MSI and a cab from the MSI's folder into a per-product folder under the
 * Windows Installer directory, then joins the passed transaction and installs the copied MSI. If
 * the copy fails, it relaunches itself elevated with the same arguments plus /CacheOnly and waits
 * for that child, which only copies and exits; the parent then goes on with the install. Progress
 * is written to iChain.log and the MSI's own log to iChainMsi.log, both under the user TEMP
 * folder. Exit code 1 marks failure.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Diagnostics;
using System.Text;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;
using System.ComponentModel;

namespace iChain
{
    class iChain
    {
        /// <summary>
        /// Mask of installer message categories passed to Installer.EnableLog so the MSI log
        /// records all these kinds of messages, not only errors.
        /// </summary>
        const InstallLogModes InstallLogFull =
            InstallLogModes.FatalExit |
            InstallLogModes.Error |
            InstallLogModes.Warning |
            InstallLogModes.User |
            InstallLogModes.Info |
            InstallLogModes.FilesInUse |
            InstallLogModes.ResolveSource |
            InstallLogModes.OutOfDiskSpace |
            InstallLogModes.ActionStart |
            InstallLogModes.ActionData |
            InstallLogModes.Progress |
            InstallLogModes.CommonData |
            InstallLogModes.Initialize |
            InstallLogModes.Terminate;

        /// <summary>
        /// Starts sExePath with the "runas" verb, which asks Windows for elevation. A negative
        /// iMaxWaitSec waits without limit, a positive one waits that many seconds, and zero
        /// returns right after launch. Returns true once the process has started, even if the wait
        /// timed out; returns false only when starting throws Win32Exception.
        /// </summary>
        static bool RunElevated(LogFile log, string sExePath, string sArgs, int iMaxWaitSec = -1)
        {
            log.Log("RunElevated: " + sExePath);
            log.Log("Args: " + sArgs);
           
            var startInfo = new ProcessStartInfo();
            startInfo.Verb     = "runas";
            startInfo.FileName = sExePath;
            startInfo.Arguments= sArgs;

            try
            {
                var p = Process.Start(startInfo);
                if (iMaxWaitSec < 0)
                {
                    p.WaitForExit();
                    log.Log("Elevated Child exited.");
                }
                else if ( iMaxWaitSec > 0 )
                {
                    // The limit is given in seconds and converted to milliseconds; for example, 30
                    // becomes 30000.
                    bool exited = p.WaitForExit(iMaxWaitSec * 1000);
                    if (exited )
                    {
                        log.Log("Elevated Child exited.");
                    }
                    else
                    {
                        log.Log("Elevated Child wait timed out.");
                    }
                }
                else
                {
                    log.Log("Elevated Child launched asynchronously.");
                }
                return true;
            }
            catch (Win32Exception ex)
            {
                log.Log("Exeception in RunElevated: " + ex.ToString());
            }
            return false;
        }

        static void Main(string[] args)
        {
            string commandLine = "ICHAIN=TRUE";//PARAM PASSED TO CHAINEE TO AVOID CIR

            // Path of this executable, used to relaunch itself elevated if the cache copy fails.
            string thisApp = Assembly.GetExecutingAssembly().Location;

            StringBuilder sb = new StringBuilder();
            sb.Append(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User));
            sb.Append(@"\iProInstLogs");
            // The folder is created before the file name is appended, so CreateDirectory gets only
            // the directory part.
            if (!Directory.Exists(sb.ToString()))
            {
                //create logfile folder
                Directory.CreateDirectory(sb.ToString());
            }
            sb.Append(@"\iChain.log");

            // Points to the same folder created above, so it does not create it again.
            StringBuilder sbMsiLog = new StringBuilder();
            sbMsiLog.Append(Environment.GetEnvironmentVariable("TEMP", EnvironmentVariableTarget.User));
            sbMsiLog.Append(@"\iProInstLogs\iChainMsi.log");

            LogFile log = new LogFile(sb.ToString());
            log.Log("===============================================================");
            log.TSLog("Launching iChain");
            log.Log("===============================================================");
           

            StringBuilder sbArgs = new StringBuilder();//looks goofy collapse everything back into quote qualified after correction.
            string elevatedArgs = "";
            string installDir = "";
            try
            {
                StringBuilder sbArgsLog = new StringBuilder();
                sbArgsLog.Append("iChain Args: ");
                // Rebuilds the arguments into one string that can be passed to the elevated
                // relaunch. It adds quotes only where an argument does not already start or end
                // with one. For example, args 123 and C:\a b.msi become "123" "C:\a b.msi".
                // sbArgsLog builds the same text with commas as separators, for logging only.
                for (int i = 0; i < args.Count(); i++)
                {
                    if (i == 0 && !args[i].StartsWith("\""))
                    {
                        sbArgsLog.Append('"');
                        sbArgs.Append(@"""");
                    }
                    sbArgsLog.Append(args[i]);
                    sbArgs.Append(args[i]);
                    if (i < args.Count() - 1)
                    {
                        if (!args[i].EndsWith("\""))
                        {
                            sbArgsLog.Append("\", \"");
                            sbArgs.Append("\" \"");
                        }
                        else
                        {
                            sbArgsLog.Append(", ");
                            sbArgs.Append(" ");
                        }
                    }
                    else
                    {
                        if (!args[i].EndsWith("\""))
                        {
                            sbArgsLog.Append('"');
                            sbArgs.Append(@"""");
                        }
                    }
                }
                log.Log("Arguments: " + args.Count());
                log.Log(sbArgsLog.ToString());

                elevatedArgs = sbArgs.ToString();

                // args[0] must be a decimal integer. If it is missing or not numeric, the
                // exception is caught by the outer catch, which sets exit code 1.
                IntPtr hTransaction = new IntPtr(Convert.ToInt32(args[0], 10));
                log.Log("Transaction Handle: " + hTransaction.ToString());
                string fileMSIname = args[1];
                log.Log("Source MSI: " + fileMSIname);
                bool silent = false;
                bool bCacheOnly = false;
                // Options are read from the third argument onward and matched exactly and
                // case-sensitively. If INSTALLDIR appears more than once, the last one wins.
                for (int i = 2; i < args.Count(); i++)
                {
                    if ("UI=2" == args[i])
                    {
                        silent = true;
                        log.Log("Running in Silent Mode.");
                    }
                    if (args[i].StartsWith("INSTALLDIR="))
                    {
                        int iDirLen = args[i].Length;
                        log.Log("Installing with passed Param." + args[i]);
                        // Skips the 11 characters of "INSTALLDIR=" and makes sure the value is
                        // quoted at both ends; for example, INSTALLDIR=C:\App gives "C:\App".
                        installDir = args[i].Substring(11, iDirLen - 11);
                        if (!installDir.StartsWith("\""))
                        {
                            installDir = "\"" + installDir;
                        } 
                        if(!installDir.EndsWith("\""))
                        {
                            installDir += "\"";   
                        }
                        log.Log("Getting install PATH: " + installDir);
                    }
                    if("/CacheOnly" == args[i])
                    {
                        bCacheOnly = true;
                    }
                }
                //make sure iChained MSI is cached so won't have to prompt for source when rolling back, get product code to ensure package has old cached version.
                Database dbSrcMsi = new Database(fileMSIname);
                // The MSI's folder; the cab is expected to sit beside the MSI there.
                string sPath = Path.GetDirectoryName(fileMSIname);

                var productCode = dbSrcMsi.ExecuteStringQuery("SELECT `Value` FROM `Property` WHERE `Property`='ProductCode'");
                string msiProductCode = "_{foo}";//for testing
                if (productCode.Count > 0)
                {
                    msiProductCode = productCode[0];
                }

                // The cache folder is %SystemRoot%\Installer\_ followed by the product code; for
                // example, {ABC} gives ...\Installer\_{ABC}. The later install runs from destFile,
                // the copy, not the source MSI.
                string cacheDir = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "Installer");
                cacheDir = Path.Combine(cacheDir, "_" + msiProductCode);
                string destFile = Path.Combine(cacheDir, Path.GetFileName(fileMSIname));
                log.Log("MSI to install: " + destFile);

                try
                {
                    log.Log("Chained MSI Cache Directory: " + cacheDir);
                    if (!Directory.Exists(cacheDir))
                    {
                        Directory.CreateDirectory(cacheDir);
                    }
                    // Both copies overwrite earlier ones. A failure in either one, including lack
                    // of rights to the Windows folder, goes to the catch below.
                    File.Copy(fileMSIname, destFile, true);
                    string sCabRoot = Path.Combine(sPath, "IntelHS.cab");
                    string sCabCache = Path.Combine(cacheDir, "IntelHS.cab");
                    File.Copy(sCabRoot, sCabCache, true);
                }
                catch(Exception ex)
                {
                    log.Log("Exception creating Cache: " + ex.Message);
                    // When not already in cache-only mode, the process relaunches itself with
                    // /CacheOnly appended and waits for it. The child repeats the parsing and
                    // copying, then stops before the transaction step. The parent continues if the
                    // child merely started; the child's exit code is not checked.
                    if (!bCacheOnly)
                    {
                        elevatedArgs += " /CacheOnly";
                        bool bResult = RunElevated(log, thisApp, elevatedArgs);
                        if (bResult)
                        {
                            log.Log("Elevated Lauch returned Success. Continue Install.");
                        }
                        else
                        {
                            log.Log("Elevated Lauch Failed. Rollback Install.");
                            //return failed
                            Environment.ExitCode = 1;
                            return;
                        }
                    }
                    else
                    {
                        // In cache-only mode, a failed copy only sets the exit code, and the
                        // return below ends the process.
                        log.Log("Already Elevated and Cache still fails. Rollback Install.");
                        Environment.ExitCode = 1;
                    }
                }

                // The cache-only child stops here and leaves the install to the parent.
                if(bCacheOnly)
                {
                    return;//finished!
                }

                Transaction transaction = null;
                // Starts false, so the join block below always runs once.
                bool bJoinedmsiTx = false;

                //continue with install.
                if (!bJoinedmsiTx)
                {
                    try
                    {
                        log.TSLog("Joining Transaction");
                        // The Transaction object takes ownership of the passed handle, and Join
                        // attaches this process to that transaction. If either step fails, the
                        // exit code is set to 1 and the install is skipped.
                        transaction = Transaction.FromHandle(hTransaction, true);
                        transaction.Join(TransactionAttributes.None);
                        bJoinedmsiTx = true;
                    }
                    catch (Exception ex)
                    {
                        log.Log("TransactionFromHandle Exception: " + ex.Message);
                        Environment.ExitCode = 1;
                    }
                }

                if (bJoinedmsiTx && null != transaction)
                {
                    if (silent)
                    {
                        // The UI level must be set before InstallProduct. UI=2 gives a silent
                        // install; otherwise the basic UI is shown.
                        Installer.SetInternalUI(InstallUIOptions.Silent);
                    }
                    else
                    {
                        Installer.SetInternalUI(InstallUIOptions.Basic);
                    }
                    // INSTALLDIR is always added, and stays empty when no INSTALLDIR argument was
                    // passed.
                    commandLine += " INSTALLDIR=" + installDir;
                    // The append flag is false, so each run overwrites iChainMsi.log;
                    // flushEveryLine keeps the log current if the install stops partway.
                    Installer.EnableLog(InstallLogFull, sbMsiLog.ToString(), false, true);
                    log.Log("passed paramers to install: " + commandLine);
                    // If InstallProduct throws, Commit and Close are skipped and the outer catch
                    // sets exit code 1.
                    Installer.InstallProduct(destFile, commandLine);
                    transaction.Commit();
                    transaction.Close();
                }
            }
            catch (Exception ex)
            {
                // This catches argument parsing, database and install failures, and logs only the
                // exception message.
                log.Log("Exception in Chainer: " + ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
