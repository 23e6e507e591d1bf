/*
 * Builds the archive in memory: a fixed signature, a main header block, one file header followed
 * by the raw bytes for each file, and an end block. The result is then written to disk in one
 * call. Every header goes through WriteBlock, which puts a 16-bit check value in front; file data
 * carries a full table-driven CRC-32 inside its header.
 */
using System;
using System.IO;
using System.Text;

namespace TaskManagerServices.Tests
{
	/// <summary>
	/// Writes a RAR 4 archive whose files are stored (method 0x30), for packing a task.
	/// </summary>
	public class RarWriter
	{
		static uint[] crcTable = MakeCrcTable();

		public static void Write(string rarFile, string[] names, byte[][] contents)
		{
			MemoryStream ms = new MemoryStream();
			ms.Write(new byte[] { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 }, 0, 7);
			WriteBlock(ms, new byte[] { 0x73, 0x00, 0x00, 13, 0, 0, 0, 0, 0, 0, 0 });
			for (int i = 0; i < names.Length; i++)
			{
				byte[] name = Encoding.ASCII.GetBytes(names[i]);
				MemoryStream head = new MemoryStream();
				BinaryWriter w = new BinaryWriter(head);
				w.Write((byte)0x74);
				w.Write((ushort)0x8000);
				// Header size: the fields written here take 30 bytes and WriteBlock adds 2 check
				// bytes, giving 32 plus the name length.
				w.Write((ushort)(32 + name.Length));
				// Packed and unpacked sizes are equal because the bytes are stored as they are.
				w.Write((uint)contents[i].Length);
				w.Write((uint)contents[i].Length);
				w.Write((byte)0);
				w.Write(Crc(contents[i]));
				w.Write((uint)((44 << 25) | (1 << 21) | (1 << 16)));
				w.Write((byte)20);
				w.Write((byte)0x30);
				w.Write((ushort)name.Length);
				w.Write((uint)0x20);
				w.Write(name);
				WriteBlock(ms, head.ToArray());
				ms.Write(contents[i], 0, contents[i].Length);
			}
			WriteBlock(ms, new byte[] { 0x7B, 0x00, 0x40, 7, 0 });
			File.WriteAllBytes(rarFile, ms.ToArray());
		}

		static void WriteBlock(Stream s, byte[] head)
		{
			// Only the low 16 bits of the CRC-32 of the header bytes are kept, and they are
			// written low byte first.
			ushort crc = (ushort)Crc(head);
			s.WriteByte((byte)crc);
			s.WriteByte((byte)(crc >> 8));
			s.Write(head, 0, head.Length);
		}

		static uint Crc(byte[] data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in data)
			{
				crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
			}
			return ~crc;
		}

		static uint[] MakeCrcTable()
		{
			uint[] table = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				}
				table[n] = c;
			}
			return table;
		}
	}
}
