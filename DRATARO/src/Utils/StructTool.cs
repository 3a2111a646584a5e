/*
 * Turns a struct into its marshalled bytes through a temporary unmanaged buffer of Marshal.SizeOf
 * bytes. The buffer is freed in finally even when marshalling fails, and failures are rethrown
 * with the original message appended.
 */
using System;
using System.Runtime.InteropServices;

namespace DRATARO.Utils
{
    class StructTool
    {
        public static byte[] StructToBytes<T>(T obj)
        {
            int size = Marshal.SizeOf(typeof(T));
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                // false is passed because the freshly allocated buffer holds no earlier structure
                // to release.
                Marshal.StructureToPtr(obj, buffer, false);
                byte[] bytes = new byte[size];
                Marshal.Copy(buffer, bytes, 0, size);
                return bytes;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in StructToBytes!" + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
