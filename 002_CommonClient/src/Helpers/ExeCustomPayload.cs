/*
 * Stores and reads a small JSON record of customization data inside the certificate table of a PE
 * executable. GetBeginBlobContentIndex scans for the PE signature, follows a fixed offset to the
 * certificate table location, and finds the single begin delimiter inside that table.
 * TryExtractBlobInfos reads the JSON found there, and AppendBlobToFile writes new JSON into a copy
 * of the file at the same spot. ExtractPayload reads the record from original.bin, fetches the
 * matching customization through UserClient, and caches both as JSON files under the customization
 * folder. Generate asks the API to create a customization and saves the returned client.
 */
namespace Common.Client.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using System.Threading.Tasks;
    using Common.Client.Extensions;
    using Common.Client.Models;
    using Common.Models;
    using CentralizedAPI.Requests;
    using Newtonsoft.Json;
    using log4net;

    public class ExeCustomPayload
    {
        private static readonly ILog log = log4net.LogManager.GetLogger("Program");

        /// <summary>
        /// This path and the ones below are relative, so they resolve against the process working
        /// directory.
        /// </summary>
        public static string TempCustomizationFolderName = "CustomizationTemp";

        public static string TempCustomInfosFilePath = Path.Combine(TempCustomizationFolderName, "CustomInfos.json");

        internal static string CurrentBlobInfosFilePath = Path.Combine("customization", "BlobInfos.json");

        internal static string CurrentCustomInfosFilePath = Path.Combine("customization", "CustomInfos.json");

        #region blob future management
        const int CERTIFICATE_ENTRY_OFFSET = 148;
        private const string BeginBlobDelimiter = "---BEGIN_BLOB---";
        private const string EndBlobDelimiter = "---END_BLOB---";
        private const int FullBlobSize = 1024; // NEVER CHANGE unless thinking about the Rust low level reading of file blob placement for user customization data
        /// <summary>
        /// 1024 minus 16 for the begin delimiter and 14 for the end delimiter gives 994 bytes of
        /// payload space.
        /// </summary>
        private static readonly int BlobSize = FullBlobSize - BeginBlobDelimiter.Length - EndBlobDelimiter.Length;
        #endregion blob future management
        /// <summary>
        /// Returns null both when the cached file is absent, which is silent, and when reading or
        /// parsing it fails, which is logged.
        /// </summary>
        internal static BlobInfos GetExistingBlobInfos()
        {
            BlobInfos result = null;
            try
            {
                if (!File.Exists(CurrentBlobInfosFilePath))
                {
                    throw new FileNotFoundException();
                }
                result = JsonConvert.DeserializeObject<BlobInfos>(File.ReadAllText(CurrentBlobInfosFilePath));
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception e)
            {
                log.Error("An error occurred while trying to retrieve existing blob info", e);
            }
            return result;
        }

        private static long GetBeginBlobContentIndex(string sourceFilePath)
        {
            long result = -1;

            Byte[] bytes = new Byte[1];
            long certificateTableStart = 0;
            UInt32 certificateTableLength = 0;
            long peHeaderStart = 0;

            using (BinaryReader br = new BinaryReader(File.OpenRead(sourceFilePath)))
            {
                #region FindPeHeaderStart

                // Reads one byte at a time until it sees P, E and two NUL bytes; the stream is
                // then positioned just after that signature.
                while (br.BaseStream.Position < br.BaseStream.Length)
                {
                    bytes = br.ReadBytes(1);
                    string PE = new string(Encoding.ASCII.GetChars(bytes));

                    if (PE.Equals("P"))
                    {
                        bytes = br.ReadBytes(1);
                        string E = new string(Encoding.ASCII.GetChars(bytes));
                        if (E.Equals("E"))
                        {
                            bytes = br.ReadBytes(1);
                            string zero1 = new string(Encoding.ASCII.GetChars(bytes));
                            if (zero1.Equals("\0"))
                            {
                                bytes = br.ReadBytes(1);
                                string zero2 = new string(Encoding.ASCII.GetChars(bytes));
                                if (zero2.Equals("\0"))
                                {
                                    peHeaderStart = br.BaseStream.Position;
                                    break;
                                }
                            }
                        }
                    }
                }

                // The position can only stay 0 when the scan reached the end of the file without a
                // match.
                if (peHeaderStart == 0)
                {
                    log.Error("PE Header not found");
                    return -1;
                }

                #endregion FindPeHeaderStart

                #region Find certificate Table

                // Skips 148 bytes past the signature and reads two UInt32 values, the table's file
                // offset and its length, in machine byte order.
                br.BaseStream.Position += CERTIFICATE_ENTRY_OFFSET;

                certificateTableStart = BitConverter.ToUInt32(br.ReadBytes(4), 0);

                certificateTableLength = BitConverter.ToUInt32(br.ReadBytes(4), 0);

                // start by jumping into certificate table 
                br.BaseStream.Position = certificateTableStart;

                // A certificate table has its beginning flaged with the size of the table
                // we read it 
                UInt32 sourceCertificateLength = BitConverter.ToUInt32(br.ReadBytes(4), 0);

                // The table's own leading length field must agree with the length read above;
                // otherwise the offsets are treated as unreliable.
                if (certificateTableLength != sourceCertificateLength)
                {
                    log.Error("Failed to read certificate table location properly");
                    return -1;
                }

                // The table must end exactly at the end of the file.
                if (certificateTableStart + certificateTableLength != br.BaseStream.Length)
                {
                    log.Error("The certificate table is not located at the end of the file!");
                    return -1;
                }

                var certificateRawContent = br.ReadBytes((int)certificateTableLength);
                // The delimiter must occur exactly once in the table, so the write position is
                // unambiguous.
                var indexes = certificateRawContent.Locate(Encoding.ASCII.GetBytes(BeginBlobDelimiter));
                if (indexes == null || indexes.Length != 1)
                {
                    log.Error("Failed to read find blob location");
                    return -1;
                }
                // Table bytes begin 4 bytes after the table start. For example, a start of 5000
                // and a match at index 100 give 5000 + 4 + 100 + 16 = 5120, the first byte after
                // the delimiter.
                result = certificateTableStart + 4 + indexes[0] + BeginBlobDelimiter.Length; // 4bytes for win_cert_length
                #endregion  Find certificate Table
            }
            return result;
        }

        private static bool TryExtractBlobInfos(string sourceFilePath, out BlobInfos blobInfos)
        {
            blobInfos = null;
            if (!File.Exists(sourceFilePath))
            {
                log.Error($"{sourceFilePath}: Source file not found");
                return false;
            }

            var beginBlobContentIndex = GetBeginBlobContentIndex(sourceFilePath);

            if (beginBlobContentIndex < 0)
            {
                return false;
            }
            try
            {
                using (BinaryReader br = new BinaryReader(File.OpenRead(sourceFilePath)))
                {
                    br.BaseStream.Position = beginBlobContentIndex;
                    // Reads 993 bytes, one less than BlobSize.
                    var blobBytes = br.ReadBytes(BlobSize - 1);
                    // Unused space in the blob is zero-filled, so removing NUL characters leaves
                    // only the JSON; an all-zero blob becomes empty.
                    string blobContent = Encoding.ASCII.GetString(blobBytes).Replace("\0", "");

                    if (string.IsNullOrEmpty(blobContent))
                    {
                        log.Info("No customization found");
                        return false;
                    }

                    blobInfos = JsonConvert.DeserializeObject<BlobInfos>(blobContent);

                    if (blobInfos == null)
                    {
                        log.Error("Could not parse of find blob infos");
                        return false;
                    }
                }
            }
            catch (System.Exception e)
            {
                log.Error("Failed to catch blob content", e);
                return false;
            }
            return true;
        }

        internal static bool AppendBlobToFile(string sourceFilePath, string destinationFilePath, BlobInfos blobInfos)
        {
            if (!File.Exists(sourceFilePath))
            {
                log.Error($"{sourceFilePath}: Source file not found");
                return false;
            }

            var beginBlobContentIndex = GetBeginBlobContentIndex(sourceFilePath);
            if (beginBlobContentIndex < 0)
            {
                return false;
            }
            try
            {
                // The copy is byte-identical, so the offset computed from the source also applies
                // to the destination.
                File.Copy(sourceFilePath, destinationFilePath, true);
                using (BinaryWriter bw = new BinaryWriter(File.Open(destinationFilePath, FileMode.Open)))
                {
                    // The zero-initialised buffer is the padding that TryExtractBlobInfos strips.
                    // JSON longer than 993 bytes makes BlockCopy throw, which ends in the catch
                    // block below.
                    byte[] bytes = new byte[BlobSize - 1];
                    var blobInfoJson = JsonConvert.SerializeObject(blobInfos);
                    var blobInfoBytes = Encoding.ASCII.GetBytes(blobInfoJson);

                    Buffer.BlockCopy(blobInfoBytes, 0, bytes, 0, blobInfoBytes.Length);

                    bw.BaseStream.Position = beginBlobContentIndex;
                    bw.Write(bytes, 0, BlobSize - 1);
                }
            }
            catch (Exception e)
            {
                log.Error("Failed to catch blob content", e);
                // Removes the partially written copy, so a failed call leaves no output file.
                File.Delete(destinationFilePath);
                return false;
            }
            return true;
        }

        internal static bool Generate(OperatingSystemName operatingSystemName, string destPath, CreateCustomizationRequest createCustomizationRequest, out string accessUrl, string apiHostname = null)
        {
            accessUrl = string.Empty;
            // Runs the async calls on the thread pool and blocks on Result; any exception inside
            // is turned into a false result with an empty URL.
            var couple = Task.Run<KeyValuePair<bool, string>>(async () =>
            {
                try
                {
                    // The OR adds TLS 1.2 to the process-wide protocol set without removing
                    // protocols already enabled.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    var id = await UserClient.CreateCustomization(createCustomizationRequest, apiHostname);
                    // An empty id means the API did not create a customization.
                    if (id == Guid.Empty)
                    {
                        return new KeyValuePair<bool, string>(false, string.Empty);
                    }

                    var result = await UserClient.GetCustomClient(operatingSystemName, createCustomizationRequest.CustomizationInfo.Name, apiHostname, id);
                    if (result == null)
                    {
                        return new KeyValuePair<bool, string>(false, string.Empty);
                    }

                    File.WriteAllBytes(destPath, result);
                    // Success means the file exists after the write; the URL is built from the
                    // same name, host and id used for the download.
                    return new KeyValuePair<bool, string>(File.Exists(destPath), UserClient.GetCustomClientUrl(operatingSystemName, createCustomizationRequest.CustomizationInfo.Name, apiHostname, id));
                }
                catch (Exception e)
                {
                    log.Error("An error occurred while generating customized client", e);
                    return new KeyValuePair<bool, string>(false, string.Empty);
                }
            }).Result;

            accessUrl = couple.Value;
            return couple.Key;
        }
        /// <summary>
        /// Keeps the customization folder in step with the blob embedded in original.bin.
        /// </summary>
        internal static void ExtractPayload(bool hasJustBeenUpdated = false)
        {
            var existingBlobInfos = GetExistingBlobInfos();

            CustomizationInfo customizationInfo = null;
            try
            {
                // When extraction fails, blobInfos is left null, which selects the else-if branch
                // below.
                if (TryExtractBlobInfos("original.bin", out BlobInfos blobInfos))
                {
                    // Skips any network call when the cached blob record is equal to the embedded
                    // one and the customization file is already present.
                    if (existingBlobInfos != null && existingBlobInfos.Equals(blobInfos) && File.Exists(CurrentCustomInfosFilePath))
                    {
                        return;
                    }
                    customizationInfo = Task.Run<CustomizationInfo>(() =>
                    {
                        System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                        return UserClient.GetCustomizationInfos(blobInfos.CustomizationId, blobInfos.ApiHostname);
                    }).Result;
                }

                if (blobInfos != null)
                {
                    Directory.CreateDirectory("customization");

                    File.WriteAllText(CurrentBlobInfosFilePath, JsonConvert.SerializeObject(blobInfos, Formatting.Indented));
                    // When the fetch returns null, only the blob record is written, and any
                    // existing CustomInfos file is left as it is.
                    if (customizationInfo != null)
                    {
                        File.WriteAllText(CurrentCustomInfosFilePath, JsonConvert.SerializeObject(customizationInfo, Formatting.Indented));
                    }
                }
                else if (!hasJustBeenUpdated && Directory.Exists("customization"))
                {
                    // Without an embedded blob, cached customization is removed unless
                    // hasJustBeenUpdated is set.
                    log.Debug("deleting customization directory");
                    Directory.Delete("customization", recursive: true);
                }
            }
            catch (System.Exception e)
            {
                log.Error("An error occurred while extracting payload", e);
            }
        }
    }
}
