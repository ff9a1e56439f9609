/*
 * Writes a smaller copy of an Office Open XML package, which is a zip archive: args[0] is the
 * input, args[1] the output and args[2] the image quality. Main works on a temporary copy of the
 * input and walks its entries. It recompresses PNG, JPG and JPEG images with ImageMagick, and it
 * cleans XML parts with cleanStringEmpty and StateDataSource unless an image1 picture sits under
 * ppt/media or word/media. Each replacement is its own BeginUpdate/Add/CommitUpdate round, using
 * scratch files beside the executable that are named after the input. On a caught error the
 * message goes to stderr and the exit code is 1.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Image = System.Drawing.Image;
using ICSharpCode.SharpZipLib.Zip;
using ImageMagick;

namespace pptCompress
{
    internal class Program
    {
        public const int CompressionLevelMin = 0;
        public const int CompressionLevelMax = 9;
        private static void Main(string[] args)
        {
            // Only a missing first argument or a nonexistent input ends the run quietly, with exit
            // code 0. args[1] and args[2] are read later, so three arguments are expected.
            if (args.Length == 0 || !File.Exists(args[0]))
            {
                return;
            }
            // Scratch paths are joined with a backslash, as on Windows. For example, the input
            // "C:\deck\talk.pptx" gives scratch names such as talk.txt and talk.png in the
            // executable's folder.
            var appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\";
            var basePicPath = Path.GetFileNameWithoutExtension(args[0]);
            // Creates an empty marker file, which is added to the archive below and deleted at the
            // end of Main.
            if (!File.Exists(appPath + basePicPath + ".txt"))
            {
                var fs = new FileStream(appPath + basePicPath + ".txt", FileMode.OpenOrCreate);
                fs.Close();
            }
            string contentStr, zipEntryName, extensionStr;
            int pptPngIndex = 0;
            bool isPhotoFormatted = false;
            // Every recompressed image uses this quality. It is parsed before the try block, so
            // its exceptions bypass the handler that sets exit code 1.
            uint quality = UInt32.Parse(args[2]);
            // GetTempFileName creates an empty file, and the copy overwrites it, so the input
            // itself is never edited.
            var workPath = Path.GetTempFileName();
            File.Copy(args[0], workPath, true);

            try
            {
                // A temporary copy of the input is edited through BeginUpdate/CommitUpdate;
                // File.Copy afterwards copies it to args[1] only when every part succeeded.
                using (ZipFile zipFile = new ZipFile(workPath))
                {
                    //看檔案裡面是否包含特定影像擋, 通常是影像圖片, 如果是這些特定影像檔, 通常背景會是照片
                    pptPngIndex = zipFile.FindEntry("ppt/media/image1.png", false);
                    int pptJpegIndex = zipFile.FindEntry("ppt/media/image1.jpeg", false);
                    int pptJpgIndex = zipFile.FindEntry("ppt/media/image1.jpg", false);
                    int wordPngIndex = zipFile.FindEntry("word/media/image1.png", false);
                    int wordJpegIndex = zipFile.FindEntry("word/media/image1.jpeg", false);
                    int wordJpgIndex = zipFile.FindEntry("word/media/image1.jpg", false);

                    // Any one of the six image1 entries marks the package as photo-based, and that
                    // turns off XML cleanup for every part.
                    if (pptPngIndex != -1 || pptJpegIndex != -1 || pptJpgIndex != -1 || wordPngIndex != -1 || wordJpegIndex != -1 || wordJpgIndex != -1)
                    {
                        //有包含特定影像格式
                        isPhotoFormatted = true;
                    }

                    zipFile.BeginUpdate();
                    zipFile.Add(appPath + basePicPath + ".txt");
                    zipFile.CommitUpdate();
                    foreach (ZipEntry zipEntry in zipFile)
                    {
                        zipEntryName = zipEntry.Name;
                        // The content-types part is never rewritten, not even by the XML cleanup.
                        if (zipEntryName == "[Content_Types].xml")
                        {
                            continue;
                        }

                        // Lowercasing lets ".PNG" or ".Jpg" take the same branches. Entries with
                        // any other extension besides the three image types and ".xml" pass
                        // through unchanged.
                        extensionStr = Path.GetExtension(zipEntryName).ToLowerInvariant();


                        // Each entry is looked up again by name, so its stream reflects the
                        // archive as committed by earlier replacements. A null lookup skips the
                        // entry.
                        ZipEntry ze = zipFile.GetEntry(zipEntryName);
                        if (ze != null)
                        {
                            #region 壓縮方式-png
                            if (extensionStr == ".png")
                            {
                                using (Stream sr = zipFile.GetInputStream(ze))
                                {
                                    // The PNG is first decoded with System.Drawing and saved to
                                    // the scratch path. ImageMagick then reopens it from that
                                    // file.
                                    Image imgPng = Image.FromStream(sr);
                                    imgPng.Save(appPath + basePicPath + ".png");
                                    imgPng.Dispose();
                                    using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(appPath + basePicPath + ".png"))
                                    {
                                        // For PNG output, ImageMagick reads Quality as compression
                                        // and filter settings rather than as lossy quality. Strip
                                        // drops embedded profiles and comments before the scratch
                                        // file is overwritten in place.
                                        image.Quality = quality;
                                        image.Strip();
                                        image.Write(appPath + basePicPath + ".png", MagickFormat.Png);
                                    }
                                    zipFile.BeginUpdate();
                                    // Adding under the existing entry name replaces that entry at
                                    // commit. The scratch file is deleted only after the commit.
                                    zipFile.Add(appPath + basePicPath + ".png", zipEntryName);
                                    zipFile.CommitUpdate();
                                    File.Delete((appPath + basePicPath + ".png"));
                                    continue;
                                }
                            }
                            #endregion

                            #region 壓縮方式-jpg
                            // Same steps as the PNG branch, except that ImageMagick decodes
                            // straight from the entry stream.
                            if (extensionStr == ".jpg")
                            {
                                using (Stream sr = zipFile.GetInputStream(ze))
                                {
                                    using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(sr))
                                    {
                                        image.Quality = quality;
                                        image.Strip();
                                        image.Write(appPath + basePicPath + ".jpg", MagickFormat.Jpg);
                                    }
                                    zipFile.BeginUpdate();
                                    zipFile.Add(appPath + basePicPath + ".jpg", zipEntryName);
                                    zipFile.CommitUpdate();
                                    File.Delete((appPath + basePicPath + ".jpg"));
                                    continue;
                                }
                            }
                            #endregion

                            #region 壓縮方式-jpeg
                            // Identical to the ".jpg" branch apart from the scratch extension and
                            // MagickFormat.Jpeg.
                            if (extensionStr == ".jpeg")
                            {
                                using (Stream sr = zipFile.GetInputStream(ze))
                                {
                                    using (ImageMagick.MagickImage image = new ImageMagick.MagickImage(sr))
                                    {
                                        image.Quality = quality;
                                        image.Strip();
                                        image.Write(appPath + basePicPath + ".jpeg", MagickFormat.Jpeg);
                                    }
                                    zipFile.BeginUpdate();
                                    zipFile.Add(appPath + basePicPath + ".jpeg", zipEntryName);
                                    zipFile.CommitUpdate();
                                    File.Delete((appPath + basePicPath + ".jpeg"));
                                    continue;
                                }
                            }
                            #endregion

                            #region 壓縮方式-xml


                            if (!isPhotoFormatted)
                            {
                                if (extensionStr == ".xml")
                                {
                                    using (Stream sr = zipFile.GetInputStream(ze))
                                    {
                                        // The whole part is read as text before the archive is
                                        // updated, so the stream is closed before CommitUpdate
                                        // rewrites the file.
                                        contentStr = new StreamReader(sr).ReadToEnd();
                                    }

                                    // An empty part is left as it is; otherwise the cleaned text
                                    // replaces it.
                                    if (contentStr != string.Empty)
                                    {
                                        zipFile.BeginUpdate();
                                        zipFile.Add(new StateDataSource(cleanStringEmpty(contentStr)), zipEntryName);
                                        zipFile.CommitUpdate();
                                    }
                                }
                            }
                            #endregion

                        }
                    }
                }
                // The overwrite flag replaces any existing output file.
                File.Copy(workPath, args[1], true);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                Environment.ExitCode = 1;
            }
            // Runs after success and after a caught error alike, removing the working copy and the
            // marker file.
            File.Delete(workPath);
            if (File.Exists(appPath + basePicPath + ".txt"))
            {
                File.Delete(appPath + basePicPath + ".txt");
            }
        }

        //用來清除XML檔案內頭尾的空白 以及 <P></P>區段清除
        private static string cleanStringEmpty(string str)
        {
            // Null or empty input returns null, but Main never passes empty text, so it always
            // gets a string back. Example: "  <a><p></p><b> " splits into "  <a>" and "<b> ",
            // joins to "  <a><b> " and trims to "<a><b>". The match is case-sensitive, so
            // "<P></P>" stays in the text.
            if (!string.IsNullOrEmpty(str))
            {
                StringBuilder sb = new StringBuilder();
                // Splitting on "<p></p>" drops the empty sections; only the whole text is trimmed.
                string[] sArray = str.Split(new string[] { "<p></p>" }, StringSplitOptions.RemoveEmptyEntries);
                for (int j = 0; j < sArray.Length; j++)
                {
                    sb.Append(sArray[j]);
                }
                return sb.ToString().Trim();
            }
            return null;
        }
        /// <summary>
        /// Hands the cleaned XML to ZipFile.Add as UTF-8 bytes with no byte-order mark. Each
        /// GetSource call builds a new stream, and a null source yields null.
        /// </summary>
        class StateDataSource : IStaticDataSource //xml靜態數據源，
        {
            private string source;
            public StateDataSource(string source)
            {
                this.source = source;
            }

            public Stream GetSource()
            {
                return source != null ? new MemoryStream(Encoding.UTF8.GetBytes(source)) : null;
            }
        }
    }
}
