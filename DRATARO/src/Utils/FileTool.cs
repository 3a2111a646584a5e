/*
 * Creates hidden folders under the application startup folder and deletes whole folder trees or
 * lists of files. Deletion errors are printed to the console and not thrown.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace DRATARO.Utils {
    class FileTool {
        //根目录
        private static string root = Application.StartupPath;
        //创建文件夹
        public static void CreateDirectory(string path) {
            // The path is appended to the startup folder as given, so it needs a leading
            // separator, for example "\\cache".
            string newPath = root + path;
            if (!Directory.Exists(newPath)) {
                Directory.CreateDirectory(newPath);
                FileAttributes attributes = File.GetAttributes(newPath);
                // Hidden is set only on a newly created folder; a folder that already exists keeps
                // its attributes.
                File.SetAttributes(newPath, attributes | FileAttributes.Hidden);//隐藏
            }
        }

        public static void DeleteDir(string file) {
            try {
                if (Directory.Exists(file))//判断文件夹是否存在
                {
                    DirectoryInfo fileInfo = new DirectoryInfo(file);
                    fileInfo.Attributes = FileAttributes.Normal & FileAttributes.Directory;//将文件夹的属性重置为正常
                    // Clearing the folder's attributes first lets a read-only folder be removed.
                    File.SetAttributes(file, FileAttributes.Normal);//将文件的属性重置为正常，比如替换只读文件等
                    string[] fileList = Directory.GetFileSystemEntries(file);//返回文件和子文件目录列表
                    // Any entry that is not an existing file is treated as a subfolder and deleted
                    // recursively, so the folder is empty by the time Directory.Delete runs.
                    foreach (string childFile in fileList) {
                        if (File.Exists(childFile))//如果存在这个文件
                        {
                            File.Delete(childFile);
                        }
                        else//不存在文件，说明有子目录
                        {
                            DeleteDir(childFile);
                        }
                    }
                    Directory.Delete(file);//删除文件夹
                }
            } catch (Exception e) {
                Console.WriteLine("delete file:" + e.Message.ToString());
            }
        }

        public static void DeleteFiles(params string[] files) {
            // One failing file stops the loop, and later files in the array are not deleted.
            try {
                foreach (string file in files) {
                    if (File.Exists(file)) {
                        File.Delete(file);
                    }
                }
            } catch (Exception e) {
                Console.WriteLine("delete file:" + e.Message.ToString());
            }
        }
    }
}
