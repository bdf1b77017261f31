/*
 * Drives a bootloader exchange with one USB HID device: a hex file is decoded into byte records,
 * then erase, program, CRC-verify and launch commands go out as framed messages, and replies are
 * read back. Each outgoing message gets a CRC in its last two bytes, is wrapped in SOH and EOT
 * with DLE escapes, and is written as 64-byte reports. Replies are unescaped and CRC-checked into
 * the shared readBuffer. GetUSBDevices must run first, because Send and Read do nothing while
 * mHidDevice is null, and LoadHexFile must run before ProgramFlashCommand or VerifyFlashCommand,
 * since both walk HexFileByteArray.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;
using HidSharp;

namespace SyreLix
{
    public class HID_USB
    {
        private const int KB = 1024;
        private const int MB = KB * KB;
        private const uint BOOT_SECTOR_BEGIN = 0x7FC000;
        /// <summary>
        /// Scratch state for VerifyFlash as it walks the records: ExtSegAddress and ExtLinAddress
        /// carry over from one record to the next, and MinAddress and MaxAddress accumulate the
        /// span of the data kept.
        /// </summary>
        public struct T_HEX_RECORD					//HEX record
        {
            public byte RecDataLen;         //Record Data Length 
            public uint Address;            //Data offset Load Offset
            public uint MaxAddress;         //Maximum Address Offset
            public uint MinAddress;         //Minimum Address Offset
            public byte RecType;            //Record Type
            public byte[] Data;            //Record Data [256]
            public byte CheckSum;           //Record Check Sum
            public uint ExtSegAddress;      //Extended Segment Address
            public uint ExtLinAddress;      //Extended Linear Address
        };

        //hex file record types
        const int DATA_RECORD = 0;
        const int END_OF_FILE_RECORD = 1;
        const int EXT_SEG_ADDRESS_RECORD = 2;
        const int EXT_LIN_ADDRESS_RECORD = 4;
        
        int HexTotalLines = 0;

        /// <summary>
        /// Image of the flash, rebuilt by each VerifyFlash call. Data addresses index it directly,
        /// so an address at or past 5 MB throws IndexOutOfRangeException.
        /// </summary>
        private byte[] VirtualFlash = new byte[5 * MB]; //5 megabytes.

        const int CMD_READ_BOOT_INFO    = 0x01;
        const int CMD_ERASE_FLASH       = 0x02;
        const int CMD_PROGRAM_FLASH     = 0x03;
        const int CMD_READ_CRC          = 0x04;
        const int CMD_LAUNCH_APP        = 0x05;

        const UInt16 VID = 0x4D8;
        const UInt16 PID = 0x3C;

        /// <summary>
        /// Framing bytes: SOH starts a frame, EOT ends it, and DLE goes before any payload byte
        /// equal to one of the three, so a payload byte 0x04 goes out as 10 04.
        /// </summary>
        const byte SOH = 0x01;
        const byte EOT = 0x04;
        const byte DLE = 0x10;

        /// <summary>
        /// One output report carries 64 frame bytes. Send resizes transferBuffer for each message,
        /// while MAX_TRANSFER_BUFFER_SIZE still caps the packets that ProgramFlashCommand builds.
        /// </summary>
        const int MAX_BUFFER_SIZE = 64;
        const int MAX_TRANSFER_BUFFER_SIZE = 1000;
        const int MAX_READ_BUFFER_SIZE = 255;

        List<String> HexFileString = new List<string>();
        List<byte[]> HexFileByteArray = new List<byte[]>();

        /// <summary>
        /// 65 bytes: a leading zero report byte followed by 64 frame bytes. This buffer and
        /// readBuffer are static, so all instances share them.
        /// </summary>
        static byte[] writeBuffer = new byte[MAX_BUFFER_SIZE + 1];
        /// <summary>
        /// Holds the unescaped payload of the last reply, command byte first and CRC last;
        /// VerifyFlashCommand inspects it after Read.
        /// </summary>
        static byte[] readBuffer = new byte[MAX_READ_BUFFER_SIZE];
        static int writeIndex = 0;

        /// <summary>
        /// Nibble table for a CRC-16 with polynomial 0x1021: entry n is n times the polynomial, so
        /// CalculateCRC handles four bits per lookup.
        /// </summary>
        ushort[] crc_table = new ushort[16]
        {
            0x0000, 0x1021, 0x2042, 0x3063,
            0x4084, 0x50a5, 0x60c6, 0x70e7,
            0x8108, 0x9129, 0xa14a, 0xb16b,
            0xc18c, 0xd1ad, 0xe1ce, 0xf1ef,
        };

        byte[] transferBuffer = new byte[MAX_TRANSFER_BUFFER_SIZE];
        /// <summary>
        /// Write position in readBuffer. It is kept between Read calls and reset only by an
        /// unescaped SOH or on reaching 255, so a frame split across reports continues where the
        /// previous report stopped.
        /// </summary>
        ushort readDataLen;

        HidDevice mHidDevice = null;
        HidStream mHidStream = null;

        /// <summary>
        /// Incremented once per record by ProgramFlashCommand and quoted in its failure message.
        /// </summary>
        int firmwarePacketCount;

        /// <summary>
        /// Each line starting with ':' is kept as text and as bytes decoded from hex pairs, so
        /// ":0400..." gives length 0x04 first. Empty lines are skipped, and a missing file returns
        /// false. The first other line stops reading and returns false, keeping the lines before it.
        /// The lists are never cleared, so a second call appends.
        /// </summary>
        public bool LoadHexFile(string filePath)
        {
            bool readSuccess = File.Exists(filePath);
            HexTotalLines = 0;
            if (readSuccess)
            {
                string line = string.Empty;
                byte[] bytes = null;
                using (StreamReader reader = new StreamReader(filePath))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        if (line[0] == ':')
                        {
                            HexFileString.Add(line);
                            // The byte count ignores the colon: a 43-character ":10" record gives
                            // 21 bytes. A pair that is not hex makes Convert.ToByte throw out of
                            // this method.
                            bytes = new byte[(line.Length - 1) / 2];
                            int k = 0;
                            for (int i = 1; i < line.Length; i += 2)
                            {
                                string s = line.Substring(i, 2);
                                bytes[k++] = Convert.ToByte(s, 16);
                            }

                            HexFileByteArray.Add(bytes);
                            HexTotalLines++;
                        }
                        else
                        {
                            readSuccess = false;
                            break;
                        }
                    }
                }
            }

            return readSuccess;
        }

        /// <summary>
        /// Overwrites the last two bytes, so every caller allocates its message two bytes longer
        /// than the payload; the low CRC byte goes first.
        /// </summary>
        private void AppendCRC(ref byte[] message)
        {
            byte[] crc;
            CalculateCRC(message, out crc);
            message[message.Length - 2] = crc[0];
            message[message.Length - 1] = crc[1];
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0, returned low byte first. Each step
        /// feeds the top nibble of rc, XORed with one data nibble, through crc_table and shifts rc
        /// left four bits.
        /// </summary>
        private void CalculateCRC(byte[] message, out byte[] crc)
        {
            ushort rc = 0;
            uint da = 0;

            crc = new byte[2];

            // The CRC calculation excludes the CRC bytes in the message array (in CCITT standard the CRC is inverted)
            for (int i = 0; i < message.Length - 2; i++)
            {
                da = (uint)(rc >> 12 ^ message[i] >> 4);		// Stage 1 : High nibble of frame data
                rc = (ushort)(crc_table[da & 0x000f] ^ (rc << 4));

                // message[i] is not masked here; the later da & 0x000f keeps only its low nibble.
                da = (uint)(rc >> 12 ^ message[i]);			    // Stage 2 : Low nibble of frame data
                rc = (ushort)(crc_table[da & 0x000f] ^ (rc << 4));
            }
            crc[1] = (byte)((rc >> 8) & 0xff);		// Upper byte
            crc[0] = (byte)(rc & 0xff);			    // Lower byte
        }

        /// <summary>
        /// Appends the CRC, frames and escapes the message, and writes it as consecutive 65-byte
        /// reports. Any failure, including a stream that cannot be opened, is rethrown as a new
        /// Exception holding the original's text, after the stream is closed when closeStream is
        /// true. With mHidDevice null nothing is sent and no error is raised.
        /// </summary>
        private void Send(byte[] bytesToSend, bool closeStream = true)
        {
            if (mHidDevice != null)
            {
                string err = string.Empty;
                try
                {
                    if (mHidStream == null || !mHidStream.CanWrite)
                    {
                        mHidStream = mHidDevice.Open();
                    }
                    if (HIDStreamIsOpen)
                    {
                        AppendCRC(ref bytesToSend);
                        int msgSize = bytesToSend.Length;
                        // Room for SOH, every byte escaped and EOT, in whole 64-byte reports.
                        transferBuffer = new byte[(2 * msgSize + 2 + MAX_BUFFER_SIZE - 1) / MAX_BUFFER_SIZE * MAX_BUFFER_SIZE];

                        // For a 3-byte message the buffer is (6+2+63)/64*64 = 64 bytes, one
                        // report; the zero bytes after EOT pad out the last report.
                        writeIndex = 0;
                        transferBuffer[writeIndex++] = SOH; //start of frame

                        for (int i = 0; i < msgSize; i++)
                        {
                            if (bytesToSend[i] == EOT || bytesToSend[i] == SOH || bytesToSend[i] == DLE)//insert dle
                            {
                                transferBuffer[writeIndex++] = DLE;
                            }
                            transferBuffer[writeIndex++] = bytesToSend[i];
                        }
                        transferBuffer[writeIndex++] = EOT;

                        // Each pass sends 64 more bytes, so writeIndex is rounded up to whole
                        // reports; x never passes the buffer end because the buffer length is a
                        // multiple of 64.
                        int loopCount = writeIndex;
                        int x = 0;
                        while (loopCount > 0)
                        {
                            //set writeBuffer to all 0xff
                            for (int i = 0; i < writeBuffer.Length; i++)
                            {
                                writeBuffer[i] = 0xff;
                            }

                            writeIndex = 0;

                            //start with 0 to ensure writing 0 to the output report - this is needed for unix, OSX doesent need the 0
                            writeBuffer[writeIndex++] = 0;

                            for (int i = 0; i < MAX_BUFFER_SIZE; i++)
                            {
                                writeBuffer[writeIndex++] = transferBuffer[x++];
                            }
                            mHidStream.Write(writeBuffer);
                            loopCount -= MAX_BUFFER_SIZE;
                        }
                    }
                    else
                    {
                        throw new Exception("Unable to open stream to device.");
                    }

                }
                catch (Exception ex)
                {
                    err = ex.ToString();
                }
                finally
                {
                    if (closeStream && mHidStream != null)
                    {
                        mHidStream.Close();
                        mHidStream = null;
                    }
                    if (!string.IsNullOrEmpty(err))
                    {
                        throw new Exception(err);
                    }
                }
            }
        }

        /// <summary>
        /// Reads one input report and feeds it to BuildReadFrame, returning true only if that
        /// report completes a frame with a matching CRC. A frame spread over several reports needs
        /// repeated calls, since readDataLen carries over. Errors are rethrown as in Send, and with
        /// no device the method returns false.
        /// </summary>
        private bool Read(bool closeStream = true)
        {
            bool readSuccess = false;
            if (mHidDevice != null)
            {
                string err = string.Empty;
                try
                {
                    if (mHidStream == null || !mHidStream.CanRead)
                    {
                        mHidStream = mHidDevice.Open();
                    }
                    if (HIDStreamIsOpen)
                    {
                        byte[] hidReadBuffer = new byte[MAX_READ_BUFFER_SIZE];

                        mHidStream.Read(hidReadBuffer);
                        readSuccess = BuildReadFrame(hidReadBuffer, (ushort)(hidReadBuffer.Length - 10));
                    }
                    else
                    {
                        throw new Exception("Unable to open stream to device for reading.");
                    }

                }
                catch (Exception ex)
                {
                    err = ex.ToString();
                }
                finally
                {
                    if (closeStream && mHidStream != null)
                    {
                        mHidStream.Close();
                        mHidStream = null;
                    }
                    if (!string.IsNullOrEmpty(err))
                    {
                        throw new Exception(err);
                    }
                }
            }

            return readSuccess;
        }

        /// <summary>
        /// Unescapes buff from index 1 into readBuffer. A DLE marks the next byte as data, an
        /// unescaped SOH restarts the frame, and an unescaped EOT checks the CRC of what has been
        /// gathered. Returns true at the first EOT where the last two gathered bytes equal the CRC
        /// of the bytes before them; gathered bytes 04 lo hi with a matching CRC leave
        /// readBuffer[0] = 0x04.
        /// </summary>
        private bool BuildReadFrame(byte[] buff, ushort buffLen)
        {
            bool isDLE = false;
            bool frameComplete = false;

            for (ushort i = 1; i < buffLen; i++)
            {
                // Wraps the write position to 0 instead of writing past the 255-byte readBuffer.
                if (readDataLen >= MAX_READ_BUFFER_SIZE)
                {
                    readDataLen = 0;
                }

                switch (buff[i])
                {
                    case SOH:
                        if (isDLE)
                        {
                            readBuffer[readDataLen++] = buff[i]; //start of frame data
                            isDLE = false;
                        }
                        else
                        {
                            readDataLen = 0;
                        }
                        break;
                    case EOT:
                        if (isDLE)
                        {
                            readBuffer[readDataLen++] = buff[i]; //EOT data
                            isDLE = false;
                        }
                        else if (readDataLen > 1)
                        {
                            byte[] incomingCRC = new byte[2];
                            incomingCRC[1] = readBuffer[readDataLen - 1];
                            incomingCRC[0] = readBuffer[readDataLen - 2];

                            byte[] messageWithCRC = new byte[readDataLen];
                            byte[] calculatedCRC;

                            for (int j = 0; j < readDataLen; j++)
                            {
                                messageWithCRC[j] = readBuffer[j];
                            }

                            CalculateCRC(messageWithCRC, out calculatedCRC);

                            // At least one payload byte is needed besides the CRC. On a mismatch
                            // the gathered bytes are kept and scanning continues.
                            if (readDataLen > 2 && incomingCRC.SequenceEqual(calculatedCRC))
                            {
                                frameComplete = true;
                            }
                        }
                        break;
                    case DLE:
                        if (isDLE)
                        {
                            readBuffer[readDataLen++] = buff[i];  //DLE data
                            isDLE = false;
                        }
                        else
                        {
                            isDLE = true;
                        }
                        break;
                    default:
                        readBuffer[readDataLen++] = buff[i]; //regular data
                        isDLE = false;
                        break;
                }

                if (frameComplete)
                {
                    break;
                }
            }

            return frameComplete;
        }

        /// <summary>
        /// Drops any open stream, then takes the first attached device with the fixed VID and PID
        /// and opens a stream to it, which stays open on success. Returns false if no such device
        /// is found or if opening throws; mHidDevice keeps a found device even then.
        /// </summary>
        public bool GetUSBDevices()
        {
            bool deviceConnected = false;
            if (mHidStream != null)
            {
                mHidStream.Close();
                mHidStream = null;
            }

            mHidDevice = DeviceList.Local.GetHidDeviceOrNull(VID, PID);

            if ((mHidDevice != null))
            {
                try
                {
                    mHidStream = mHidDevice.Open();
                    if (mHidStream != null && mHidStream.CanRead && mHidStream.Device != null)
                    {
                        deviceConnected = true;
                    }
                }
                catch
                {
                    deviceConnected = false;
                }
            }

            return deviceConnected;
        }

        /// <summary>
        /// Send and Read check this after reopening the stream, and it needs both read and write
        /// access.
        /// </summary>
        public bool HIDStreamIsOpen
        {
            get
            {
                return mHidDevice != null && mHidStream != null && mHidStream.CanRead && mHidStream.CanWrite && mHidStream.Device != null;
            }
        }

        /// <summary>
        /// Sends only the command and its CRC and expects no reply, then waits 100 ms and drops the
        /// device, so GetUSBDevices must run again before any further command.
        /// </summary>
        public void LaunchApplication()
        {
            // The command byte plus two bytes for the CRC.
            byte[] message = new byte[3];
            message[0] = CMD_LAUNCH_APP;
            Send(message, true); //close stream to allow for re-enumeration
            Thread.Sleep(100);
            CloseHID();
        }

        /// <summary>
        /// Sends the start address, length and CRC of the image in VirtualFlash, and succeeds only
        /// if the reply echoes CMD_READ_CRC with the same two CRC bytes. Message size is 1 command
        /// byte, 4 address bytes, 4 length bytes, 2 image CRC bytes and 2 frame CRC bytes, which
        /// gives 13.
        /// </summary>
        public bool VerifyFlashCommand()
        {
            bool verifySuccess = false;
            byte[] message = new byte[13];
            int index = 0;
            uint StartAddress;
            uint ProgramLength;
            byte[] crc;

            message[index++] = CMD_READ_CRC;
            VerifyFlash(out StartAddress, out ProgramLength, out crc); //This method creates a virtual flash memory map.

            // Little-endian: a start of 0x00001234 goes out as 34 12 00 00.
            message[index++] = (byte)StartAddress;
            message[index++] = (byte)(StartAddress >> 8);
            message[index++] = (byte)(StartAddress >> 16);
            message[index++] = (byte)(StartAddress >> 24);
            message[index++] = (byte)ProgramLength;
            message[index++] = (byte)(ProgramLength >> 8);
            message[index++] = (byte)(ProgramLength >> 16);
            message[index++] = (byte)(ProgramLength >> 24);
            message[index++] = crc[0];
            message[index++] = crc[1];

            // The stream stays open so the reply is read on it; Read then closes it.
            Send(message, false);
            if (Read(true) && readBuffer[0] == CMD_READ_CRC && crc[0] == readBuffer[1] && crc[1] == readBuffer[2])//verify crc
            {
                verifySuccess = true;
            }
            return verifySuccess;
        }

        /// <summary>
        /// Rebuilds VirtualFlash from HexFileByteArray and returns the CRC over the address range
        /// spanned by data records below BOOT_SECTOR_BEGIN. Each decoded record holds the length in
        /// byte 0, a big-endian offset in bytes 1 and 2, the type in byte 3, then the data.
        /// hexRecord is a fresh local, so both extended bases start at 0 on every call.
        /// </summary>
        private void VerifyFlash(out uint StartAddress, out uint ProgramLength, out byte[] crc)
        {
            uint BytesToCRC = 0;
            uint PositionToCRC = 0;
            T_HEX_RECORD hexRecord = new T_HEX_RECORD();

            //initialize memory to 0xff to be consistent with flash.
            VirtualFlash = new byte[5 * MB];
            // Gives the repeating pattern FF FF FF 00, so indexes 3, 7, 11 and so on hold 0x00.
            // Bytes that no record covers keep this pattern and still enter the CRC.
            for (int i = 0; i < (5 * MB); i++)
            {
                if (((i + 1) % 4) > 0) //3 sec byte per 4 bytes
                {
                    VirtualFlash[i] = 0xff;
                }
                else //4th bytes per 4 bytes of secondry is set to 0x00
                {
                    VirtualFlash[i] = 0x00;
                }
            }

            hexRecord.MaxAddress = 0;  //Hex maximum address
            hexRecord.MinAddress = 0xFFFFFFFF; //Hex minimum address

            //fill memory and determine page boundaries.
            foreach (byte[] record in HexFileByteArray)
            {
                hexRecord.RecDataLen = record[0];
                hexRecord.RecType = record[3];
                hexRecord.Data = new byte[hexRecord.RecDataLen];
                for (int i = 0; i < hexRecord.RecDataLen; i++)
                {
                    hexRecord.Data[i] = record[4 + i]; //the actual data
                }

                switch (hexRecord.RecType)
                {
                    case DATA_RECORD:					// Data Record
                        {
                            // The 16-bit offset plus whichever base is set: offset 0x0100 under a
                            // linear base of 0x00010000 gives 0x00010100.
                            hexRecord.Address = (uint)(record[1] << 8 | record[2]);
                            hexRecord.Address += (hexRecord.ExtLinAddress + hexRecord.ExtSegAddress);
                            uint programStart = hexRecord.Address;

                            // Records at or above BOOT_SECTOR_BEGIN are left out of both the image
                            // and the address span.
                            if (programStart < BOOT_SECTOR_BEGIN)
                            {
                                if (hexRecord.MaxAddress < (programStart + hexRecord.RecDataLen))
                                {
                                    hexRecord.MaxAddress = programStart + hexRecord.RecDataLen;
                                }

                                if (hexRecord.MinAddress > programStart)
                                {
                                    hexRecord.MinAddress = programStart;
                                }

                                PositionToCRC = programStart;
                                for (int i = 0; i < hexRecord.RecDataLen; i++)
                                {
                                    VirtualFlash[PositionToCRC++] = hexRecord.Data[i];
                                } 
                            }

                            break;
                        }

                    case EXT_SEG_ADDRESS_RECORD:				// Extended Segment Address Record
                        {
                            // The segment times 16: data bytes 12 34 give 0x12340. Setting one base
                            // clears the other, so only one applies at a time.
                            hexRecord.ExtSegAddress = (uint)(hexRecord.Data[0] << 12 | hexRecord.Data[1] << 4);
                            hexRecord.ExtLinAddress = 0;
                            break;
                        }
                    case EXT_LIN_ADDRESS_RECORD:				// Extended Linear Address Record
                        {
                            // Upper 16 bits of the address: data bytes 00 01 give 0x00010000.
                            hexRecord.ExtLinAddress = (uint)hexRecord.Data[0] << 24 | (uint)hexRecord.Data[1] << 16;
                            hexRecord.ExtSegAddress = 0;
                            break;
                        }
                    default:
                        {
                            // Any other type, including the end-of-file record, clears both bases.
                            hexRecord.ExtSegAddress = 0;
                            hexRecord.ExtLinAddress = 0;
                            break;
                        }
                }
            }
            hexRecord.MinAddress = hexRecord.MinAddress - (hexRecord.MinAddress % 4); //must always start on a 4 byte boundary
            hexRecord.MaxAddress = hexRecord.MaxAddress + (hexRecord.MaxAddress % 4);
            ProgramLength = (hexRecord.MaxAddress - hexRecord.MinAddress);

            StartAddress = hexRecord.MinAddress/2; //start is in half word address.

            BytesToCRC = hexRecord.MinAddress;
            // Two spare bytes, because CalculateCRC skips the last two; they stay zero and are not
            // part of the CRC.
            byte[] dataToCRC = new byte[ProgramLength + 2];

            for (int i = 0; i < ProgramLength; i++)
            {
                dataToCRC[i] = VirtualFlash[BytesToCRC++];
            }
            CalculateCRC(dataToCRC, out crc);
        }

        /// <summary>
        /// Closes the stream and clears mHidDevice, after which Send does nothing and Read returns
        /// false until GetUSBDevices runs.
        /// </summary>
        public void CloseHID()
        {
            if (mHidStream != null)
            {
                mHidStream.Close();
            }
            mHidDevice = null;
        }

        /// <summary>
        /// Sends the erase command and closes the stream without reading a reply.
        /// </summary>
        public void EraseFlashCommand()
        {
            //Call Flash Erase on the USB device
            byte[] message = new byte[3];

            message[0] = CMD_ERASE_FLASH;

            Send(message, true);
        }

        /// <summary>
        /// Sends every loaded record in order, packed into CMD_PROGRAM_FLASH packets of at most 10
        /// records and 995 record bytes, and waits for a valid reply frame after each packet.
        /// Returns true once all packets are acknowledged; any failure closes the stream and is
        /// rethrown. With no records loaded nothing is sent and the result is true.
        /// </summary>
        public bool ProgramFlashCommand()
        {
            bool programmingSuccess = false;
            string err = string.Empty;
            firmwarePacketCount = 0;
            try
            {
                int toSend = HexFileByteArray.Count;
                List<byte[]> recordsToSend = new List<byte[]>();
                int pageCount = 0;
                int bytesToSend = 0;

                for (int i = 0; i < toSend; i++)
                {
                    // Flushes before a record that would push the packet past 995 bytes, leaving
                    // room for the command byte and the CRC. A 16-byte data record decodes to 21
                    // bytes, so ten of them make only 210 bytes and the ten-record limit applies
                    // first.
                    if ((bytesToSend + HexFileByteArray[i].Length) > MAX_TRANSFER_BUFFER_SIZE - 5)
                    {
                        BuildAndSendFirmwarePacket(ref recordsToSend, ref bytesToSend, ref pageCount);
                    }

                    pageCount++;
                    firmwarePacketCount++;

                    recordsToSend.Add(HexFileByteArray[i]);
                    bytesToSend = bytesToSend + HexFileByteArray[i].Length;

                    if (pageCount == 10 || i == (toSend - 1))
                    {
                        BuildAndSendFirmwarePacket(ref recordsToSend, ref bytesToSend, ref pageCount);
                    }

                }
                programmingSuccess = true;
            }
            catch (Exception ex)
            {
                err = ex.ToString();
                programmingSuccess = false;
            }
            finally
            {
                if (mHidStream != null)
                {
                    mHidStream.Close();
                    mHidStream = null;
                }
                if (!string.IsNullOrEmpty(err))
                {
                    throw new Exception(err);
                }
            }

            return programmingSuccess;
        }

        /// <summary>
        /// Sends the command byte followed by the whole decoded records, checksum bytes included,
        /// with the stream kept open, then reads a reply. Throws if no valid reply frame arrives;
        /// otherwise resets the caller's packet state through the ref parameters.
        /// </summary>
        private void BuildAndSendFirmwarePacket(ref List<byte[]> bufferToSend, ref int bytesToSend, ref int pageCount)
        {
            byte[] message = new byte[bytesToSend + 3];
            int index = 0;
            message[index++] = CMD_PROGRAM_FLASH;
            foreach (var buff in bufferToSend)
            {
                foreach (var b in buff)
                {
                    message[index++] = b;
                }
            }
            Send(message, false);

            bool flashWritten = Read(false);

            if (!flashWritten)
            {
                throw new Exception("Failed to read after last firmware page send. Packet Number: " + firmwarePacketCount.ToString());
            }

            pageCount = 0;
            bytesToSend = 0;
            bufferToSend.Clear();
        }
    }
}
