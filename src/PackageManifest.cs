/*
 * Builds and checks package manifests: XML with one root "files" element that lists each file's
 * relative path and MD5 hash. Optionally the manifest also carries a signature and public key over
 * a text made of those paths and hashes. JobQueue runs named asynchronous steps in the order they
 * were added, starting each step only from the previous step's success callback, and stops at the
 * first failure. CreateManifest queues enumeration, hashing and writing of yymanifest.xml.
 * VerifyManifest reads the manifest, checks its signature against a trusted key, then queues
 * enumeration and hash comparison. The public entry points set m_manifestDir and the stored
 * callbacks first, because the queued job methods read those fields and the file lists they share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using SolbeTec.Core.Utils;
using SolbeTec.User.Packaging;
using SolbeTec.FileAPI;
using SolbeTec.Resources;
using System.Linq;

namespace SolbeTec.Plugins.PrefabPlugin
{

    /// <summary>
    /// Failure payload holding a message key plus at most one format argument, which
    /// ShowErrorDialog unpacks for the warning dialog.
    /// </summary>
    internal class ErrorResult
    {
        /// <summary>
        /// MessageArgs is only allocated when an argument is given, so it stays null for
        /// message-only errors.
        /// </summary>
        public ErrorResult(string _msg, string _arg = null)
        {
            Message = _msg;
            if (_arg != null)
            {
                MessageArgs = new string[] { _arg };
            }
        }
        public string Message;
        public string[] MessageArgs;
    }
    internal class JobQueue
    {
        /// <summary>
        /// A job reports by calling the callback it receives: success starts the next job, failure
        /// ends the run.
        /// </summary>
        public delegate void JobFunc(JobResultCallback _result);

        public class Job
        {
            public Job(JobFunc _func, string _name = null)
            {
                m_func = _func;
                // A null name is stored as empty, so the debug log and FailedJob never see null.
                m_name = _name != null ? _name : string.Empty;
            }
            public JobFunc m_func;
            public string m_name;
        }


        /// <summary>
        /// Reset to empty by Run, and set to the name of the job that failed, either through its
        /// callback or by throwing.
        /// </summary>
        public string FailedJob { get; private set; }

        /// <summary>
        /// Jobs run in insertion order because they are held in a FIFO queue.
        /// </summary>
        public void AddJob(string _name, JobQueue.JobFunc _jobDel)
        {
            m_jobs.Enqueue(new JobQueue.Job(_jobDel, _name));
        }

        private JobResultCallback m_resultCallback;
        private JobProgressCallback m_progressCallback;
        /// <summary>
        /// Job count captured when Run starts; it is the denominator for progress.
        /// </summary>
        private int m_jobCount;
        private Queue<JobQueue.Job> m_jobs = new Queue<JobQueue.Job>();

        /// <summary>
        /// With no jobs queued, Run reports success at once and never reports progress.
        /// </summary>
        public void Run(JobResultCallback _result, JobProgressCallback _progressCallback)
        {
            m_resultCallback = _result;
            m_progressCallback = _progressCallback;
            m_jobCount = m_jobs.Count;
            FailedJob = string.Empty;
            ExecuteNextJob();
        }

        /// <summary>
        /// Each successful job calls back into this method, so jobs that complete synchronously
        /// nest one stack level per job.
        /// </summary>
        private void ExecuteNextJob()
        {
            if (m_jobs.Count == 0)
            {
                m_resultCallback(true, null);
                return;
            }
            JobQueue.Job job = m_jobs.Dequeue();
            Log.WriteLine(eLog.DEBUG, "Starting job:{0}...", job.m_name);
            try
            {
                job.m_func((bool _bSuccess, object _msg) =>
                {
                    if (_bSuccess)
                    {
                        // report progress
                        float progress = (m_jobCount - m_jobs.Count) * 100.0f / m_jobCount;
                        // Progress is the share of jobs already taken off the queue, e.g. with 3
                        // jobs, after the first succeeds 2 remain, giving (3-2)*100/3 ≈ 33.3.
                        if (m_progressCallback != null)
                            m_progressCallback(progress);

                        // The next job starts only from inside the success callback; a job that
                        // never calls back leaves the run unfinished and no result is reported.
                        ExecuteNextJob();
                    }
                    else
                    {
                        Log.WriteLine(eLog.DEBUG, "FAILED job:{0}", job.m_name);
                        string str = _msg as string;
                        if (str != null)
                            Log.WriteLine(eLog.DEBUG, "- with error:{0}", str);
                        // On failure the remaining jobs stay queued and are not run; the job's
                        // payload is passed to the result callback unchanged.
                        FailedJob = job.m_name;
                        m_resultCallback(false, _msg);
                    }
                });
            }
            catch (Exception ex)
            {
                // Only exceptions thrown while the job function runs on this call are caught; the
                // result callback then receives the exception message as its payload.
                Log.WriteLine(eLog.DEBUG, "FAILED job:{0} with exception:{1}", job.m_name, ex.ToString());
                FailedJob = job.m_name;
                m_resultCallback(false, ex.Message);
            }
        }

        /// <summary>
        /// Accepts an ErrorResult, a plain string or anything else; e.g. null or an empty string
        /// leaves msg empty, so the title is also used as the message.
        /// </summary>
        internal static void ShowErrorDialog(string title, object _obj)
        {
            string msg = null;
            string[] args = null;
            if (_obj is ErrorResult)
            {
                ErrorResult err = (ErrorResult)_obj;
                msg = err.Message;
                args = err.MessageArgs;
            }
            else if (_obj is string)
            {
                msg = _obj as string;
            }
            if (string.IsNullOrEmpty(msg))
            {
                msg = title;
            }
            GUI.Gadgets.MessageDialog.ShowWarning(title, msg, args);
        }
    }


    internal class PackageManifest
    {
        /// <summary>
        /// Written at the root of the package directory; VerifyMd5 leaves it out when it counts
        /// files.
        /// </summary>
        internal const string kManifestFile = "yymanifest.xml";

        /// <summary>
        /// filename is the path relative to the manifest directory; md5 is uppercase hex when
        /// produced by CalculateMd5.
        /// </summary>
        private class ManifestEntry
        {
            public ManifestEntry() { }
            public ManifestEntry(string _filename, string _md5)
            {
                filename = _filename;
                md5 = _md5;
            }
            public string md5;
            public string filename;
        }

        /// <summary>
        /// Files found on disk by EnumeratePackageFiles, which includes yymanifest.xml when it
        /// exists.
        /// </summary>
        private List<ManifestEntry> m_packageFiles;
        /// <summary>
        /// Entries read from the manifest XML, in document order, which the signature text depends
        /// on.
        /// </summary>
        private List<ManifestEntry> m_manifestFiles;
        private string m_manifestDir;
        private string m_pemText;
        /// <summary>
        /// Only set to true when the manifest was found in a subfolder, where it lets hash
        /// mismatches on .gmx files pass.
        /// </summary>
        private bool m_allowInvalidGmxMd5 = false;

        private JobResultCallback m_resultCallback;
        private JobProgressCallback m_progressCallback;

        /// <summary>
        /// Early failures call _result directly, and a missing manifest can still count as success
        /// when _bAllowMissingManifest is set. Once the signature has passed, the result comes
        /// through Md5Result, and _progress is only used by VerifyMd5.
        /// </summary>
        public void VerifyManifest(string _filename, string _filePath, string _trustedPublicKey, bool _bAllowMissingManifest, JobResultCallback _result, JobProgressCallback _progress)
        {
            m_resultCallback = _result;
            m_progressCallback = _progress;
            // Reset on each call so a subfolder fallback from an earlier verification does not
            // relax this one.
            m_allowInvalidGmxMd5 = false;

            XmlDocument xmlDoc = null;

            string xmlFile = EvdaRenPath.Combine(_filePath, _filename);
            // wait() blocks until the read finishes, so xmlDoc is assigned before res is checked.
            var res = FileSystem.ReadXML(xmlFile, (_o, _d) => xmlDoc = (XmlDocument)_o).wait();
            if (res != global::Core.CoreOS.FileAPI.FileError.Success)
            {
                Log.WriteLine(eLog.ERROR, "Error reading manifest file:{0}", xmlFile);

                // in case we had a weird selection, let's see if the subfolders have a manifest
                FileSystem.GetDirectoryEntries(_filePath, (_res, _u) =>
                {
                    // Scans the entries directly under _filePath; the first subdirectory holding a
                    // readable manifest wins, and the loop stops there.
                    foreach (string filepath in _res as string[])
                    {
                        FileAttributes attr = File.GetAttributes(filepath);
                        if (attr.HasFlag(FileAttributes.Directory))
                        {
                            // check this one too
                            xmlFile = EvdaRenPath.Combine(filepath, _filename);
                            res = FileSystem.ReadXML(xmlFile, (_o, _d) => xmlDoc = (XmlDocument)_o).wait();
                            if (res == global::Core.CoreOS.FileAPI.FileError.Success)
                            {
                                // Yay! found it; the files are checked in its folder
                                m_allowInvalidGmxMd5 = true;
                                // Rebinding the parameter matters because m_manifestDir is derived
                                // from _filePath below, so the files are hashed relative to the
                                // subfolder.
                                _filePath = filepath;
                                break;
                            }
                        }
                    }
                }).wait();

                // report a failure if not found
                if (res != global::Core.CoreOS.FileAPI.FileError.Success)
                {

                    // hmm, couldn't find the manifest
                    if (_bAllowMissingManifest)
                    {
                        // let it slide if required
                        _result(true, null);
                    }
                    else
                    {
                        // Without a manifest, and without permission to skip it, the result is
                        // failure with a null payload.
                        _result(false, null);
                    }
                    return;
                }

            }


            // Relative to the document node this selects the root element only when it is named
            // "files", so any other root fails here.
            XmlNodeList files = xmlDoc.SelectNodes("files");
            if (files.Count != 1)
            {
                _result(false, null);
                return;
            }
            XmlNodeList filesList = files.Item(0).ChildNodes;
            string signature = string.Empty;
            string publicKey = string.Empty;

            // load file hashes
            m_manifestFiles = new List<ManifestEntry>();
            // Only file, Signature and PublicKey children are used, and other elements are
            // ignored; a repeated Signature or PublicKey keeps the last one.
            foreach (XmlNode node in filesList)
            {
                switch (node.Name)
                {
                    case "file":
                        string filename = node.InnerText;
                        string md5 = node.Attributes["md5"].Value;
                        m_manifestFiles.Add(new ManifestEntry(filename, md5));
                        break;
                    case "Signature":
                        signature = node.InnerText;
                        break;
                    case "PublicKey":
                        publicKey = node.InnerText;
                        break;
                }
            }

            // verify signature; the key the manifest carries proves nothing unless it is the publisher's trusted key
            if (publicKey != _trustedPublicKey || !VerifySignature(signature, publicKey))
            {
                // The embedded key must equal the trusted key as a string before the cryptographic
                // check runs; publicKey starts as empty, so a null trusted key always fails.
                Log.WriteLine(eLog.ERROR, "Failed to verify manifest signature {0}", _filename);
                _result(false, null);
                return;
            }

            // verify files
            JobQueue jobs = new JobQueue();
            // The trailing slash is trimmed so that EnumeratePackageFiles can strip exactly the
            // directory plus one separator from each path.
            m_manifestDir = FileIO.ResourceReferencePath(_filePath);
            if (m_manifestDir.EndsWith("/"))
                m_manifestDir = m_manifestDir.Substring(0, m_manifestDir.Length - 1);

            // Enumeration must run first because VerifyMd5 compares m_packageFiles against the
            // manifest entries.
            jobs.AddJob("EnumerateFiles", EnumeratePackageFiles);
            jobs.AddJob("VeryifyMD5", VerifyMd5);
            // No queue-level progress is given; VerifyMd5 reports progress per file through
            // m_progressCallback instead.
            jobs.Run(Md5Result, null);
        }
        /// <summary>
        /// Forwards the queue result to the caller, dropping any payload on success.
        /// </summary>
        private void Md5Result(bool _bSuccess, object _ud)
        {
            if (_bSuccess)
            {
                m_resultCallback(true, null);
            }
            else
            {
                m_resultCallback(false, _ud);
            }
        }

        /// <summary>
        /// The directory is macro-expanded; a blank PEM path yields an unsigned manifest, while an
        /// unreadable PEM file fails before any job runs.
        /// </summary>
        public void CreateManifest(string _directory, string _pemFile, string _passPhrase, JobResultCallback _result, JobProgressCallback _progress = null)
        {
            m_manifestDir = MacroExpansion.Expand(_directory);
            m_pemText = null;
            if (!string.IsNullOrWhiteSpace(_pemFile))
            {
                // Blocking read; m_pemText stays null if the read fails or does not return a
                // string.
                FileSystem.ReadText(_pemFile, (_res, _ud) => m_pemText = _res as string).wait();
                if (m_pemText == null)
                {
                    Log.WriteLine(eLog.ERROR, "failed to read certificate file:{0}", _pemFile);
                    _result(false, null);
                    return;
                }
            }
            JobQueue jobs = new JobQueue();
            jobs.AddJob("EnumeratePackageFiles", EnumeratePackageFiles);
            jobs.AddJob("Md5PackageFiles", Md5PackageFiles);
            // The lambda adapts WriteManifest to the single-argument JobFunc by capturing the
            // passphrase; m_pemText is read when the job runs.
            jobs.AddJob("WriteManifest", (_r) =>
            {
                WriteManifest(m_pemText, _passPhrase, _r);
            });
            // Wrapping the progress callback lets callers pass null for _progress.
            jobs.Run((bool _bSuccess, object _res) =>
                {
                    _result(_bSuccess, _res);
                }, (float _progressPercent) =>
                {
                    if (_progress != null)
                        _progress(_progressPercent);
                });
        }

        /// <summary>
        /// Lists every file under m_manifestDir recursively as relative paths, leaving md5 unset
        /// for Md5PackageFiles to fill.
        /// </summary>
        private void EnumeratePackageFiles(JobResultCallback _result)
        {
            m_packageFiles = new List<ManifestEntry>();

            // The .dropbox.device file is deleted before listing so it does not end up among the
            // package files.
            string dropbox = EvdaRenPath.Combine(m_manifestDir, ".dropbox.device");
            FileIO.DeleteFile(dropbox);

            FileSystem.GetFiles(m_manifestDir, "*.*", SearchOption.AllDirectories,
                    (_res, _ud) =>
                    {
                        foreach (string file in _res as string[])
                        {
                            ManifestEntry mf = new ManifestEntry();
                            // read the file list and remove the prefix
                            string manifestFile = file.Substring(m_manifestDir.Length + 1);

                            // The substring drops the directory and one separator, e.g. with
                            // m_manifestDir "C:/pkg", "C:/pkg/sprites/a.png" becomes
                            // "sprites/a.png".
                            mf.filename = manifestFile;
                            m_packageFiles.Add(mf);
                        }
                        _result(true, null);
                    },
                    (_res, _message, _ud) =>
                    {
                        // A listing error is logged and the job fails with a null payload.
                        Log.WriteLine(eLog.ERROR, _message);
                        _result(false, null);
                    }

                );
        }

        /// <summary>
        /// Hash callbacks may arrive in any order, so completion is tracked by counting down; an
        /// empty list succeeds at once because no callback would fire.
        /// </summary>
        private void Md5PackageFiles(JobResultCallback _result)
        {
            int fileCount = m_packageFiles.Count;
            bool bFailed = false;
            if (fileCount == 0)
            {
                _result(true, null);
                return;
            }
            // create all the md5 hashes for each file
            foreach (ManifestEntry mf in m_packageFiles)
            {
                CalculateMd5(EvdaRenPath.Combine(m_manifestDir, mf.filename),
                    (bool _success, object _data) =>
                    {
                        string str = _data as string;
                        if (_success)
                        {
                            mf.md5 = str;
                            // Only successes decrement, so once any file fails the count cannot
                            // reach zero and success is not reported after the failure.
                            if (--fileCount <= 0)
                            {
                                _result(true, null);
                            }
                        }
                        else
                        {
                            Log.WriteLine(eLog.ERROR, "Md5PackageFiles error:{0}", str);
                            // the job fails once, however many files could not be read
                            if (!bFailed)
                            {
                                bFailed = true;
                                _result(false, null);
                            }
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Builds the XML and the text to sign in one loop, so the signed text follows the same
        /// file order as the XML; each entry adds "name\r\nmd5\r\n", the format VerifySignature
        /// rebuilds, e.g. "a.png\r\nABC…\r\n".
        /// </summary>
        private void WriteManifest(string _pemText, string _passphrase, JobResultCallback _result)
        {
            // build the string of file hashes
            StringBuilder builder = new StringBuilder();
            XmlDocument xmlDoc = new XmlDocument();

            XmlElement files = xmlDoc.CreateElement("files");
            xmlDoc.AppendChild(files);

            foreach (ManifestEntry mf in m_packageFiles)
            {
                XmlElement file = xmlDoc.CreateElement("file");
                file.SetAttribute("md5", mf.md5);
                file.InnerText = mf.filename;
                files.AppendChild(file);

                builder.AppendFormat("{0}\r\n", mf.filename);
                builder.AppendFormat("{0}\r\n", mf.md5);
            }

            // Without PEM text no Signature or PublicKey element is written.
            if (!string.IsNullOrWhiteSpace(_pemText))
            {
                string publicKey;
                string source = builder.ToString();

                // The public key comes back through the out parameter; an empty or null signature
                // is reported as a signing failure with a message key.
                string signature = PackageSigning.SignRSA_SHA1(_pemText, source, _passphrase, out publicKey);
                if (string.IsNullOrEmpty(signature))
                {
                    _result(false, "Marketplace_Package_SigningError");
                    return;
                }
                XmlElement sigElement = xmlDoc.CreateElement("Signature");
                sigElement.InnerText = signature;

                XmlElement pubKeyElement = xmlDoc.CreateElement("PublicKey");
                pubKeyElement.InnerText = publicKey;

                // Both elements go after the file entries, as children of the files element that
                // VerifyManifest reads.
                files.AppendChild(sigElement);
                files.AppendChild(pubKeyElement);
            }

            // write manifest
            FileSystem.WriteXML(EvdaRenPath.Combine(m_manifestDir, kManifestFile), xmlDoc, (_res, _ud) =>
            {
                // Success carries no payload; a write failure wraps the message in an ErrorResult,
                // which ShowErrorDialog can format.
                _result(true, null);
            }, (_res, _msg, _ud) => { _result(false, new ErrorResult("Marketplace_Package_GenericError", _msg)); });
        }

        /// <summary>
        /// Rebuilds the signed text from the manifest entries in document order, so any change to a
        /// name, to the letter case of a hash, or to the order of entries makes verification fail.
        /// </summary>
        private bool VerifySignature(string _signature, string _publicKey)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ManifestEntry mf in m_manifestFiles)
            {
                builder.AppendFormat("{0}\r\n", mf.filename);
                builder.AppendFormat("{0}\r\n", mf.md5);
            }
            return PackageSigning.VerifySignature(builder.ToString(), _signature, _publicKey);
        }

        private void VerifyMd5(JobResultCallback _result)
        {
            int fileCount = m_manifestFiles.Count;
            int totalCount = m_manifestFiles.Count;

            //remove any dropbox messages
            var dropBoxEntry = m_packageFiles.FindIndex(_f => _f.filename == ".dropbox.device");
            // At most one root-level .dropbox.device entry is removed before counting.
            if (dropBoxEntry != -1)
                m_packageFiles.RemoveAt(dropBoxEntry);

            // the manifest itself is excluded from the count
            int actualFilesFound = m_packageFiles.Count - 1;
            // sanity check on the files in the directory
            if (actualFilesFound != fileCount)
            {
                // The disk count minus the manifest itself must equal the manifest's entries, e.g.
                // a manifest listing 3 files with 5 files on disk gives found 4 and fails.
                Log.WriteLine(eLog.ERROR, "file count mismatch: expected:{0} found:{1}", fileCount, actualFilesFound);
                // Names are normalised with ResourceReferencePath before the set differences; the
                // manifest file is dropped from the extras because it never lists itself. The
                // differences are only logged.
                var manifestFileNames = m_manifestFiles.Select(_f => FileIO.ResourceReferencePath(_f.filename)).ToList();
                var foundFileNames = m_packageFiles.Select(_f => FileIO.ResourceReferencePath(_f.filename)).ToList();
                var filesMissingFromPackage = manifestFileNames.Except(foundFileNames).ToList();
                var filesExtraInPackage = foundFileNames.Except(manifestFileNames).ToList();
                filesExtraInPackage.Remove(kManifestFile);

                if (filesMissingFromPackage.Any())
                {
                    Log.WriteLine(eLog.ERROR, "Files listed in manifest but missing from the package:");
                    foreach (var str in filesMissingFromPackage)
                    {
                        Log.WriteLine(eLog.ERROR, "\t" + str);
                    }
                }

                if (filesExtraInPackage.Any())
                {
                    Log.WriteLine(eLog.ERROR, "Files in the package but not listed in manifest:");
                    foreach (var str in filesExtraInPackage)
                    {
                        Log.WriteLine(eLog.ERROR, "\t" + str);
                    }
                }

                _result(false, null);
                return;
            }

            bool bFailed = false;
            // A manifest with no entries, and no files on disk besides itself, passes.
            if (fileCount == 0)
            {
                _result(true, null);
                return;
            }
            // check the files
            foreach (ManifestEntry entry in m_manifestFiles)
            {
                CalculateMd5(EvdaRenPath.Combine(m_manifestDir, entry.filename),
                    (bool _success, object _data) =>
                    {
                        if (_success)
                        {
                            string strData = _data as string;
                            // Compared case-insensitively, because CalculateMd5 yields uppercase
                            // hex while the stored hash may use either case.
                            if (!strData.Equals(entry.md5, StringComparison.OrdinalIgnoreCase))
                            {
                                // A .gmx mismatch counts only when the manifest was found in its
                                // expected folder rather than in a subfolder.
                                if (!m_allowInvalidGmxMd5 || !entry.filename.EndsWith(".gmx"))
                                {
                                    bFailed = true;
                                    Log.WriteLine(eLog.WARNING, "Md5 mismatch for file {0}", entry.filename);
                                }
                            }
                        }
                        else
                        {
                            bFailed = true;
                            Log.WriteLine(eLog.ERROR, "file in manifest listing could not be loaded : {0}", entry.filename);
                        }
                        // Every callback decrements, success or failure, so the result fires once
                        // every listed file has answered.
                        fileCount--;

                        // progress
                        if (m_progressCallback != null)
                        {
                            // Progress fraction scaled to a percentage, e.g. 4 files with 1
                            // answered gives (4-3)/4 = 0.25, reported as 25.
                            float progress = (float)(totalCount - fileCount) / totalCount;
                            m_progressCallback(progress * 100);
                        }

                        if (fileCount <= 0)
                        {
                            // Reported once, with no payload; any mismatch or unreadable file
                            // makes it a failure.
                            _result(!bFailed, null);
                        }
                    });
            }
        }

        /// <summary>
        /// Reads the whole file into memory before hashing; success passes the hash as hex text,
        /// and failure passes the read error message.
        /// </summary>
        public static void CalculateMd5(string _file, JobResultCallback _result)
        {
            FileSystem.ReadBinary(_file, (_res, _ud) =>
            {
                byte[] fileData = _res as byte[];
                using (var md5 = MD5.Create())
                {
                    byte[] hash = md5.ComputeHash(fileData);
                    string md5str = MD5ByteArrayToString(hash);

                    _result(true, md5str);
                }
            },
            (_res, _msg, _ud) =>
            {
                _result(false, _msg);
            });
        }
        /// <summary>
        /// Each byte becomes two uppercase hex digits, e.g. 0x0A becomes "0A", so a 16-byte MD5
        /// hash gives 32 characters.
        /// </summary>
        static private string MD5ByteArrayToString(byte[] _hex)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in _hex)
            {
                sb.AppendFormat("{0:X2}", b);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string and formats them in the same uppercase hex form as
        /// MD5ByteArrayToString.
        /// </summary>
        static private string Md5HashString(string input)
        {
            StringBuilder sb = new StringBuilder(); // Can be optimized if required to avoid mass allocations

            using (var md5 = MD5.Create())
            {
                // Byte[] to hold the result of the calculated has
                byte[] data = md5.ComputeHash(Encoding.UTF8.GetBytes(input));

                for (int i = 0; i < data.Length; i++)
                {
                    sb.Append(data[i].ToString("X2")); // Hex in capital letters
                }

            }

            return sb.ToString();
        }
    };
}
