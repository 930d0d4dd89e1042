/*
 * Lists serial port names from the SERIALCOMM device map in the registry through advapi32 calls.
 * Each value is cut down to its "COMn" part. The result is an empty array, never null, when the
 * key cannot be opened, when nothing matches, or when an exception is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ZenneZa
{
    class Comstatic
    {

        [DllImport("advapi32.dll", EntryPoint = "RegCloseKey", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Int32 RegCloseKey(Int32 hKey);

        [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Int32 RegOpenKey(UInt32 hKey, string lpSubKey, ref Int32 phkResult);

        [DllImport("advapi32.dll", EntryPoint = "RegEnumValueA", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern Int32 RegEnumValue(
            Int32 hKey, Int32 dwIndex, 
            [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpValueName, 
            ref Int32 lpcbValueName, 
            Int32 lpReserved, Int32 lpType,
            [MarshalAs(UnmanagedType.VBByRefStr)]ref String lpData, 
            ref Int32 lpcbData);

        public static String[] GetSerialPortNames() {
            string[] originalPortNames = null; 
            List<String> portNames = new List<String>();
            // This is the standard predefined handle value for HKEY_LOCAL_MACHINE.
            uint HKEY_LOCAL_MACHINE = 0x80000002;
            int hSerialKey = -1;
            Int32 ret = -1;
            try {
                ret = Comstatic.RegOpenKey(HKEY_LOCAL_MACHINE, "Hardware\\DEVICEMAP\\SERIALCOMM", ref hSerialKey);
                if(ret == 0) {
                    Int32 intIndex = 0;
                    Int32 intBufferSize = 255;
                    Int32 ERROR_NO_MORE_ITEMS = 259;
                    // VBByRefStr passes these strings as writable buffers of their current length,
                    // so both are padded to 255 characters.
                    String key = "".PadRight(intBufferSize, ' ');
                    Int32 intKeySize = intBufferSize;
                    Int32 intValueSize = intBufferSize;
                    String data = "".PadRight(intBufferSize, ' ');

                    // Each call overwrites intKeySize and intValueSize with the lengths it
                    // returned.
                    while(Comstatic.RegEnumValue(hSerialKey, intIndex, ref key, ref intKeySize, 0, 0, ref data, ref intValueSize) != ERROR_NO_MORE_ITEMS) {
                        if(intValueSize > 0) {
                            // Drops a trailing null character when the returned size counts it.
                            if(data[intValueSize - 1] == 0) intValueSize--;
                            String portName = data.Substring(0, intValueSize);
                            // Allows 1 to 999 after "COM", so "COM12" and "COM123" both match.
                            String pattern = @"COM[1-9][0-9]{0,2}";
                            if(System.Text.RegularExpressions.Regex.IsMatch(portName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) {
                                portName = System.Text.RegularExpressions.Regex.Match(portName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;
                                portName = portName.Trim(new char[] { '(', ')' });
                                portNames.Add(portName);
                            }
                            
                        }
                        intIndex++;
                        // The sizes are reset because the last call shrank them. The data buffer
                        // is not refilled, but intValueSize limits how much of it is read.
                        key = "".PadRight(intBufferSize, ' ');
                        intKeySize = intBufferSize;
                        intValueSize = intBufferSize;
                    }
                } 
            } catch (Exception ex) {
            } finally {
                // The handle is closed only if it was opened successfully.
                if(ret == 0) 
                Comstatic.RegCloseKey(hSerialKey);
            }
            if(portNames.Count == 0) {
                originalPortNames = new String[0];
            } else {
                originalPortNames = portNames.ToArray();
            }
            return originalPortNames;
        }
    }
}
