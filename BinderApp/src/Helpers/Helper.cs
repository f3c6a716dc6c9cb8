/*
 * Static utilities that map two-letter document codes to localized names, hash text with SHA-256,
 * hold localized strings filled by GlobalSettings.Initialize, and read the picture folders named
 * by GlobalSettings.Instance. Files in LastPictureFolder are sorted by extension: names ending in
 * .jpg count as images, and names ending in neither .jpg nor .pdf are the ones listed for upload.
 * ImageFileHelper moves the folder's files to UploadPictureFolder or deletes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BinderApp.Interfaces;
using Xamarin.Forms;
using System.Security.Cryptography;
using System.Text;
using BinderApp.i18n;

namespace BinderApp.Helpers
{
    public class Helper
    {
        /// <summary>
        /// Unknown codes, and null, fall to the default and return fixed English text rather than a
        /// localized string.
        /// </summary>
        public static string GetDocumentNameByAbbr(string abbr)
        {
            switch (abbr)
            {
                case "WI":
                    return AppResource.cargo_detail;
                case "SH":
                    return AppResource.shipment;
                case "WH":
                    return AppResource.warehouse_receipt;
                case "CR":
                    return AppResource.cargo_release;
                case "PK":
                    return AppResource.pickup;
                case "BO":
                    return AppResource.booking;
                case "BI":
                    return AppResource.bill;
                case "QO":
                    return AppResource.quotation;
                case "IN":
                    return AppResource.invoice;
                case "CH":
                    return AppResource.check;
                case "PO":
                    return AppResource.purchase_order;
                case "SO":
                    return AppResource.sales_order;
                case "JB":
                    return AppResource.job;
                default:
                    return "Undefined Document";
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as lowercase hex, always 64 characters, with each
        /// byte written as two digits (0x0A becomes "0a").
        /// </summary>
        public static string GetHashSha256(string text)
        {
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Join(string.Empty, hash.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// GlobalSettings.Initialize fills these from localized resources, and they are null until
        /// then.
        /// </summary>
        public static string ServiceConnected { get; set; }
        public static string Cancel { get; set; }
        public static string Done { get; set; }
        public static string SelectImages { get; set; }
        public static string FileExistDestination { get; set; }


        #region file handling
        /// <summary>
        /// Same as GetFilesToUploadCount() &gt; 0, so each call enumerates the folder.
        /// </summary>
        public static bool AreFilesPending()
        {
            if (GetFilesToUploadCount() > 0)
                return true;
            else
                return false;
        }

        public static int GetFilesToUploadCount()
        {
            // Counts names ending in ".jpg", compared case-sensitively, so ".JPG" files are not
            // counted.
            return Directory.EnumerateFiles(GlobalSettings.Instance.LastPictureFolder + "/").Count(itm => itm.EndsWith(".jpg"));
        }

        public static string GetLastImagePath()
        {
            var directory = new DirectoryInfo(GlobalSettings.Instance.LastPictureFolder + "/");
            // Picks the most recently written file that is neither .jpg nor .pdf, and returns null
            // when the folder has none.
            var file = directory.GetFiles().Where(itm => !itm.FullName.EndsWith(".jpg") && !itm.FullName.EndsWith(".pdf"))
                         .OrderByDescending(f => f.LastWriteTime)
                         .FirstOrDefault();
            return file?.FullName;
        }

        public static List<string> GetImageList()
        {
            var directory = new DirectoryInfo(GlobalSettings.Instance.LastPictureFolder + "/");
            // The .jpg files, oldest write time first.
            return directory.GetFiles()
                            .Where(itm => itm.FullName.EndsWith(".jpg"))
                            .OrderBy(f => f.LastWriteTime)
                            .Select(x => x.FullName)
                            .ToList();
        }

        public static List<string> GetImagesToUploadList()
        {
            var directory = new DirectoryInfo(GlobalSettings.Instance.LastPictureFolder + "/");
            // Everything except .jpg and .pdf, oldest write time first.
            return directory.GetFiles()
                            .Where(itm => !itm.FullName.EndsWith(".jpg") && !itm.FullName.EndsWith(".pdf"))
                            .OrderBy(f => f.LastWriteTime)
                            .Select(x => x.FullName)
                            .ToList();
        }

        public static string GetFullPathWithoutExtension(string path)
        {
            // Example: /a/b/c.pdf becomes /a/b/c.
            return Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
        }
        #endregion

        #region string
        /// <summary>
        /// Uppercases only the first character, using the current culture. Empty input comes back
        /// unchanged, and null input throws at the Length check.
        /// </summary>
        public static string CapsFirstLetter(string message)
        {
            if (message.Length == 0)
            {
                return message;
            }
            else if (message.Length == 1)
            {
                return char.ToUpper(message[0]).ToString();
            }
            else
            {
                return char.ToUpper(message[0]) + message.Substring(1);
            }
        }

        #endregion
    }

    internal static class ImageFileHelper
    {
        /// <summary>
        /// Moves every file whatever its extension. File.Move throws if the destination name
        /// already exists, which stops the loop partway.
        /// </summary>
        public static void CopyImagesToUploadFolder()
        {
            var files = Directory.EnumerateFiles(GlobalSettings.Instance.LastPictureFolder + "/");
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);

                File.Move(file, GlobalSettings.Instance.UploadPictureFolder + "/" + fileName);
            }
        }

        public static void DeletePictureFolder()
        {
            // Deletes files only, not subfolders or the folder itself. Each failure is swallowed
            // so the remaining files are still tried.
            var files = Directory.EnumerateFiles(GlobalSettings.Instance.LastPictureFolder);
            foreach (var file in files)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {

                }
            }
        }
    }


}
