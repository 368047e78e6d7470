using System;
using System.IO;
using System.Linq;
using System.Text;

namespace MaxMobileRelayService
{
    public class Util
    {
        public static byte[] ReadToEnd(Stream stream)
        {
            // The buffer doubles whenever it fills (2048, then 4096, then 8192), so Read is never
            // asked for zero bytes.
            byte[] readBuffer = new byte[2048];

            int totalBytesRead = 0;
            int bytesRead;

            while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
            {
                totalBytesRead += bytesRead;

                if (totalBytesRead == readBuffer.Length)
                {
                    byte[] temp = new byte[readBuffer.Length * 2];
                    Array.Copy(readBuffer,temp,readBuffer.Length);
                    readBuffer = temp;
                }
            }

            // The result is trimmed to the bytes actually read.
            byte[] buffer = new byte[totalBytesRead];
            Array.Copy(readBuffer, buffer, totalBytesRead);
            return buffer;
        }
        //Get input request and append data
        //If no append data exists, appendData stays null
        public static string GetRequest(byte[] fullData, ref byte[] appendData)
        {
            // Body layout: UTF-8 request, append data, 4-byte little-endian length, then a 0 byte.
            // For "ab", 3 data bytes, 03 00 00 00, 00: length 10, data at offset 10-3-5=2, request
            // "ab".
            bool isAppendData = false;
            int length = fullData.Length;
            int appendLength = 0;

            //Check if 0 terminator is at the end & have append data
            if (length >= 5 && fullData[length - 1] == 0)
            {
                isAppendData = true;
                //Get append data length from the 4 bytes before the terminator
                appendLength = fullData[length - 5];
                appendLength += fullData[length - 4] << 8;
                appendLength += fullData[length - 3] << 16;
                // A top byte of 0x80 or more makes the value negative, which the range check
                // rejects.
                appendLength += fullData[length - 2] << 24;

                //Append data must fit inside the data before its length field
                if (appendLength < 0 || appendLength > length - 5)
                {
                    // With an invalid length the whole body, trailing zero included, is decoded as
                    // the request.
                    isAppendData = false;
                    appendLength = 0;
                }
            }

            if (isAppendData)
            {
                appendData = new byte[appendLength];
                Buffer.BlockCopy(fullData, length - appendLength - 5, appendData, 0, appendLength);
            }

            //Decode input request & return it
            return Encoding.UTF8.GetString(fullData, 0, length - (isAppendData ? (appendLength + 5) : 0));
        }

    }
}
