/*
 * Collects To recipients and file attachments in two lists, and only at send time copies each list
 * into a block of unmanaged memory laid out as Simple MAPI's structs, points the message at those
 * blocks and passes it to MAPISendMail. The blocks, and the strings marshalled into them, are
 * freed right after the call returns. The lists are never cleared, so a second SendMailPopup on
 * the same instance sends the earlier recipients and files again.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace KSeFManager
{
	/// <summary>
	/// Hands a message to the mail client through Simple MAPI's MAPISendMail in MAPI32.DLL.
	/// </summary>
	public class MAPI
	{
		/// <summary>
		/// A class rather than a struct, so that passing it by value to MAPISendMail marshals it as
		/// a pointer to the struct; the field order must match the native layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private class MapiMessage
		{
			public uint reserved;
			public string subject, noteText, messageType, dateReceived, conversationID;
			public uint flags;
			public IntPtr originator;
			public uint recipCount;
			public IntPtr recips;
			public uint fileCount;
			public IntPtr files;
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct MapiRecipDesc
		{
			public uint reserved, recipClass;
			public string name, address;
			public uint eIDSize;
			public IntPtr entryID;
		}
		[StructLayout(LayoutKind.Sequential)]
		private struct MapiFileDesc
		{
			public uint reserved, flags, position;
			public string pathName, fileName;
			public IntPtr fileType;
		}

		[DllImport("MAPI32.DLL")]
		private static extern uint MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, uint flags, uint reserved);

		private const uint MAPI_TO = 1;
		private const uint MAPI_LOGON_UI = 0x1;
		private const uint MAPI_DIALOG = 0x8;

		private List<MapiRecipDesc> recipients = new List<MapiRecipDesc>();
		private List<MapiFileDesc> attachments = new List<MapiFileDesc>();

		public void AddRecipientTo(string address)
		{
			recipients.Add(new MapiRecipDesc() { recipClass = MAPI_TO, name = address, address = address });
		}
		public void AddAttachment(string path)
		{
			// A position of 0xFFFFFFFF tells MAPI not to place the attachment anywhere within the
			// body text.
			attachments.Add(new MapiFileDesc() { position = uint.MaxValue, pathName = path, fileName = System.IO.Path.GetFileName(path) });
		}
		/// <summary>
		/// The mail client shows the message to the user before it goes. Returns "" on success, else
		/// the MAPI error code, 11 (MAPI_E_ATTACHMENT_NOT_FOUND) for a file that can't be opened.
		/// </summary>
		public string SendMailPopup(string subject, string body)
		{
			MapiMessage message = new MapiMessage() { subject = subject, noteText = body };

			message.recipCount = (uint)recipients.Count;
			message.recips = ToArray(recipients);
			message.fileCount = (uint)attachments.Count;
			message.files = ToArray(attachments);
			uint error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MAPI_LOGON_UI | MAPI_DIALOG, 0);
			Free<MapiRecipDesc>(message.recips, recipients.Count);
			Free<MapiFileDesc>(message.files, attachments.Count);

			return error == 0 ? "" : "MAPI error " + error;
		}

		private static IntPtr ToArray<T>(List<T> items)
		{
			int size = Marshal.SizeOf(typeof(T));
			IntPtr array = Marshal.AllocHGlobal(size * items.Count);

			for (int i = 0; i < items.Count; i++)
			{
				// The block is fresh, so there is no old structure to free first; the strings
				// copied to unmanaged memory here are released again in Free.
				Marshal.StructureToPtr(items[i], array + i * size, false);
			}
			return array;
		}
		private static void Free<T>(IntPtr array, int count)
		{
			for (int i = 0; i < count; i++)
			{
				Marshal.DestroyStructure(array + i * Marshal.SizeOf(typeof(T)), typeof(T));
			}
			Marshal.FreeHGlobal(array);
		}
	}
}
