/*
 * Reads command-line settings for a build upload, optionally zips a directory into the temp
 * folder, then logs in to a web API and uploads the file in base64 chunks. GetInstance stores the
 * arguments, ReadParameters fills and checks the settings fields, and Run then uses them, so
 * ReadParameters must succeed before Run is called. Later steps depend on fields set by earlier
 * ones: Login stores the session id, and UploadInit stores the upload id and chunk size that
 * UploadChunks and UploadChunk use. All HTTP traffic goes through Post, which turns any exception
 * into a JSON failure object, so callers can always read a "result" field.
 */
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace vallavia
{
    class CommandLine
    {
        /// <summary>
        /// Raw arguments from GetInstance; index 0 is always taken as the build path, and flags are
        /// looked for from index 1 on.
        /// </summary>
        private string[] args;
        /// <summary>
        /// Retry count for the current chunk; shared across chunks and reset to 0 only after a
        /// successful chunk.
        /// </summary>
        private int tryUploadCount;
        /// <summary>
        /// Either the directory to zip (when -zip is given) or the zip file itself; Run replaces it
        /// with the temp zip path after compressing.
        /// </summary>
        private string BuildPath = string.Empty;
        private string Username = string.Empty;
        private string Password = string.Empty;
        private string AppId = string.Empty;
        private string ZipDestination = string.Empty;
        private string User_id;
        private string Session_id;
        private string upload_id;
        /// <summary>
        /// Set from the init response; chunk_size becomes the read buffer length in UploadChunks.
        /// </summary>
        private int total_chunks;
        private int chunk_size;
        /// <summary>
        /// Status text from the last successful chunk response, shown as progress.
        /// </summary>
        private string status;
        /// <summary>
        /// Private so that instances are only created through GetInstance.
        /// </summary>
        private CommandLine() {}
        public static CommandLine GetInstance(string[] args)
        {
            return new CommandLine { args = args };
        }
        /// <summary>
        /// Returns false on a help request, on no arguments, or when validation fails; true means
        /// Run may proceed. With only a build path given it prints a warning and validation then
        /// fails on the missing username.
        /// </summary>
        public bool ReadParameters()
        {
            Console.Title = "Test";
            Console.Beep();

            if (HasHelpRequest())
            {
                return false;
            }
            else if (args.Length == 0)
            {
                Console.WriteLine(Properties.Settings.Default.noParameter);
                return false;
            }
            BuildPath = args[0].Trim();

            if (args.Length == 1)
            {
                Console.WriteLine(Properties.Settings.Default.wrongParameter);
            }
            else
            {
                // Each recognised flag, matched case-insensitively, takes the next argument as its
                // value; values and unknown tokens fall through to default. A flag at the end with
                // no value sets an empty string, which ValidateParams then rejects.
                for (int i = 1; i < args.Length; i++)
                {
                    switch(args[i].ToUpper())
                    {
                        case "-U":
                            Username = (i + 1 < args.Length) ? (args[i + 1].Trim()) : string.Empty;
                            break;
                        case "-P":
                            Password = (i + 1 < args.Length) ? (args[i + 1].Trim()) : string.Empty;
                            break;
                        case "-APP":
                            AppId = (i + 1 < args.Length) ? (args[i + 1].Trim()) : string.Empty;
                            break;
                        case "-ZIP":
                            ZipDestination = (i + 1 < args.Length) ? (args[i + 1].Trim()) : string.Empty;
                            break;
                        default:
                            break;
                    }
                }
            }
            return ValidateParams();
        }
        /// <summary>
        /// Checks run in order and only the first missing item is reported. When -zip is set the
        /// build path must be an existing directory; otherwise it must be an existing file.
        /// </summary>
        private bool ValidateParams()
        {
            if(BuildPath.Equals(string.Empty)) {
                Console.WriteLine(Properties.Settings.Default.noBuildPath);
                return false;
            }
            if (Username.Equals(string.Empty))
            {
                Console.WriteLine(Properties.Settings.Default.noUsername);
                return false;
            }
            if (Password.Equals(string.Empty))
            {
                Console.WriteLine(Properties.Settings.Default.noPassword);
                return false;
            }
            if (AppId.Equals(string.Empty))
            {
                Console.WriteLine(Properties.Settings.Default.noAppId);
                return false;
            }
            if(!ZipDestination.Equals(string.Empty))
            {
                if (!Directory.Exists(BuildPath))
                {
                    Console.WriteLine(Properties.Settings.Default.wrongBuildPath);
                    return false;
                }
            }
            else if (!File.Exists(BuildPath))
            {
                Console.WriteLine(Properties.Settings.Default.wrongZipFileName);
                return false;
            }
            return true;
        }
        private bool HasHelpRequest()
        {
            // Any argument equal to -h in any position and any case prints the usage text.
            foreach(string s in args)
            {
                if(s.ToUpper().Equals("-H"))
                {
                    Console.WriteLine("/***************************************************************/");
                    Console.WriteLine("/*                                                             */");
                    Console.WriteLine("/*                       Evdetro-Publish CLI                       */");
                    Console.WriteLine("/*                                                             */");
                    Console.WriteLine("/***************************************************************/");
                    Console.WriteLine("");
                    Console.WriteLine("Syntax:  evdetro-publish <build-path> -u <username> -p <password> -app <app_id> -zip <zip-destination>");
                    Console.WriteLine("");
                    Console.WriteLine("-u   : Username");
                    Console.WriteLine("-p   : Password");
                    Console.WriteLine("-app : App_id , the name of App");
                    Console.WriteLine("-zip : The zip file name. if this parameter is set,build-path is the directory which should zip.\n       otherwise build must be the the full path of zip file name.");
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Sends bodyRequest as JSON and returns the raw response text.
        /// </summary>
        private string Post(string Url, string bodyRequest)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
            req.Method = "POST";
            req.ContentType = "application/json";
            // The parameterless UTF8Encoding writes no byte-order mark, so this byte count matches
            // exactly what the writer sends.
            req.ContentLength = Encoding.UTF8.GetByteCount(bodyRequest);
            // Timeout is in milliseconds: 3600000 ms is one hour, to allow large chunk posts.
            req.Timeout = 3600000;
            try
            {
                using (Stream stream = req.GetRequestStream())
                using (StreamWriter streamWriter = new StreamWriter(stream, new UTF8Encoding()))
                    streamWriter.Write(bodyRequest);

                // A null response stream is replaced by Stream.Null, giving an empty string.
                using (Stream stream = req.GetResponse().GetResponseStream() ?? Stream.Null)
                using (StreamReader streamReader = new StreamReader(stream))
                    return streamReader.ReadToEnd();
            }
            catch(Exception e)
            {
                Console.Out.WriteLine("-----------------");
                Console.Out.WriteLine(e.Message);
                return JsonConvert.SerializeObject(new { result = "fail", error = e.Message });
            }
        }
        /// <summary>
        /// Returns true only when the server answers "success"; that stores the user and session
        /// ids that the upload calls send.
        /// </summary>
        private bool Login(string Url)
        {
            string returnValue = Post(Url, JsonConvert.SerializeObject(new { username = Username, password = Password }));
            dynamic result = JsonConvert.DeserializeObject(returnValue);
            if (((string)result.result).Equals("fail"))
            {
                Console.Out.WriteLine(result.error);
                return false;
            }
            else if (((string)result.result).Equals("success"))
            {
                User_id = (string)result.user_id;
                Session_id = (string)result.session_id;
                Console.Out.WriteLine("Login successful.");
                return true;
            }
            Console.Out.WriteLine(Properties.Settings.Default.unknownResponce);
            return false;
        }
        private bool UploadInit(string Url)
        {
            // The size is taken after Run has swapped in the zip path, so the server is told the
            // size of the file actually uploaded.
            long size = new FileInfo(BuildPath).Length;
            string returnValue = Post(Url, JsonConvert.SerializeObject(new { app_id = AppId, file_size = size, is_download = "true", session_id = Session_id }));
            dynamic result = JsonConvert.DeserializeObject(returnValue);
            if (((string)result.result).Equals("fail"))
            {
                Console.Out.WriteLine(result.error);
            }
            else if (((string)result.result).Equals("success"))
            {
                // These three values drive the chunk loop: upload_id and Session_id go with every
                // chunk and chunk_size sets how many bytes each one carries.
                upload_id = (string)result.upload_id;
                total_chunks = (int)result.total_chunks;
                chunk_size = (int)result.chunk_size;
                Console.Out.WriteLine("Uploading initialized.");
                return true;
            }
            else
            {
                Console.Out.WriteLine(Properties.Settings.Default.unknownResponce);
            }
            return false;
        }
        /// <summary>
        /// Posts one base64 chunk and retries it by recursion on a "fail" result. Because retries
        /// happen while tryUploadCount is below 2, a chunk gets at most three attempts: fail at 0
        /// retries with 1, fail at 1 retries with 2, and a third failure returns false.
        /// </summary>
        private bool UploadChunk(string Url, string chunkBuffer)
        {
            string returnValue = Post(Url, JsonConvert.SerializeObject(new { upload_id, app_id = AppId, chunk_data = chunkBuffer, session_id = Session_id }));
            dynamic result = JsonConvert.DeserializeObject(returnValue);
            if (((string)result.result).Equals("fail"))
            {
                Console.Out.WriteLine(result.error);
                Console.Out.WriteLine("Trying again.");
                if (tryUploadCount < 2) 
                {
                    tryUploadCount++;
                    return UploadChunk(Url,  chunkBuffer);
                }else
                    return false;
            }
            else if (((string)result.result).Equals("success"))
            {
                status = (string)result.status;
                tryUploadCount = 0;
                return true;
            }
            Console.Out.WriteLine(Properties.Settings.Default.unknownResponce);
            return false;
        }
        /// <summary>
        /// Reads the file chunk_size bytes at a time and stops at the first chunk that fails after
        /// its retries. For a 10,000-byte file and chunk_size 4096, the chunks are 4096, 4096 and
        /// 1808 bytes.
        /// </summary>
        private void UploadChunks(string Url)
        {
            using (FileStream stream = new FileStream(BuildPath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[chunk_size];
                int ByteRead = 0;
                Console.WriteLine(Properties.Settings.Default.startUploading);

                while ((ByteRead = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Only ByteRead bytes are encoded, because the buffer still holds stale bytes
                    // from the previous read when the last chunk is short.
                    string chunkBuffer = Convert.ToBase64String(buffer, 0, ByteRead);
                    if (UploadChunk(Url, chunkBuffer))
                    {
                        // Moves up one line and overwrites it, so progress stays on a single
                        // console line; the trailing spaces blank out longer earlier text.
                        Console.SetCursorPosition(0, Console.CursorTop - 1);
                        Console.WriteLine(status + "                          ");

                    }
                    else
                    {
                        Console.WriteLine(Properties.Settings.Default.uploadingFailed);
                        return;
                    }

                }
            }
        }
        /// <summary>
        /// Zips every file under DirectoryPath, including subfolders, using entry names relative to
        /// that directory and normalised by CleanName. Any exception, from listing, reading or
        /// writing, makes it return false.
        /// </summary>
        private bool CompressDirectory(string DirectoryPath,string OutputFilePath,int CompressionLevel = 9)
        {
            try
            {
                string[] filenames = Directory.GetFiles(DirectoryPath,"*.*",SearchOption.AllDirectories);
                using (ZipOutputStream OutputStream = new ZipOutputStream(File.Create(OutputFilePath)))
                {
                    OutputStream.SetLevel(CompressionLevel);
                    byte[] buffer = new byte[4096];
                    foreach (string file in filenames)
                    {
                        // Directories get no entries of their own, so empty subfolders are not
                        // kept in the zip.
                        ZipEntry entry = new ZipEntry(ZipEntry.CleanName(Path.GetRelativePath(DirectoryPath, file)));
                        // Setup the entry data as required.
                        entry.DateTime = DateTime.Now;

                        // Write the file into the zip.
                        OutputStream.PutNextEntry(entry);
                        using (FileStream fs = File.OpenRead(file))
                        {
                            int sourceBytes;
                            do
                            {
                                // Copies in 4096-byte blocks until Read returns 0.
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                OutputStream.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                    // Finish writes the zip's central directory; without it the archive cannot be
                    // read.
                    OutputStream.Finish();
                    OutputStream.Close();
                    return true;
                }
            }catch
            {
                return false;
            }
        }
        /// <summary>
        /// Steps run in a fixed order: optional zip, login, upload init, then chunks, and the run
        /// stops if zipping, login or init fails. Url is the server base, and each API path is
        /// appended to it.
        /// </summary>
        public void Run(string Url)
        {
            if (!ZipDestination.Equals(string.Empty))
            {
                string tempPath = Path.GetTempPath();
                // GetTempPath ends with a directory separator, so plain concatenation gives a file
                // inside the temp folder.
                if (CompressDirectory(BuildPath, tempPath + ZipDestination, 9))
                {
                    BuildPath = tempPath + ZipDestination;
                }else
                {
                    Console.WriteLine(Properties.Settings.Default.cantCompressing);
                    return;
                }
            }
            if (Login(Url + "/api/v1/user/login"))
            {
                if (!UploadInit(Url + "/api/v1/store/game/upload/init"))
                {
                    return;
                }
                UploadChunks(Url + "/api/v1/store/game/upload/chunk");

                Console.WriteLine("/******Just for test******/");
                Console.WriteLine("Build-Path     : " + BuildPath);
                Console.WriteLine("Username       : " + Username);
                // The password is shown only as asterisks of the same length.
                Console.WriteLine("Password       : " + new string('*', Password.Length));
                Console.WriteLine("App-Id         : " + AppId);
                Console.WriteLine("Zip-Destination: " + ZipDestination);
                Console.WriteLine("User-id        : " + User_id);
                Console.WriteLine("Session_id     : " + Session_id);
                Console.WriteLine("upload_id      : " + upload_id);
                Console.WriteLine("total_chunks   : " + total_chunks);
                Console.WriteLine("chunk_size     : " + chunk_size);
            }
        }
    }
}
