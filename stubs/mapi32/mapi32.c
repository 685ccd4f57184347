/* A stand-in for the Simple MAPI mail client, which Linux lacks. MAPISendMail prints the message it
   was handed to standard output, as the compose window would show it, and returns
   MAPI_E_ATTACHMENT_NOT_FOUND where an attachment can't be opened. ULONG is 32-bit, as on Windows.
   Build: gcc -shared -fPIC -o libMAPI32.DLL.so mapi32.c */
#include <stdint.h>
#include <stdio.h>

typedef uint32_t ULONG;
typedef struct
{
	ULONG ulReserved, ulRecipClass;
	char *lpszName, *lpszAddress;
	ULONG ulEIDSize;
	void *lpEntryID;
} MapiRecipDesc;
typedef struct
{
	ULONG ulReserved, flFlags, nPosition;
	char *lpszPathName, *lpszFileName;
	void *lpFileType;
} MapiFileDesc;
typedef struct
{
	ULONG ulReserved;
	char *lpszSubject, *lpszNoteText, *lpszMessageType, *lpszDateReceived, *lpszConversationID;
	ULONG flFlags;
	MapiRecipDesc *lpOriginator;
	ULONG nRecipCount;
	MapiRecipDesc *lpRecips;
	ULONG nFileCount;
	MapiFileDesc *lpFiles;
} MapiMessage;

#define MAPI_E_ATTACHMENT_NOT_FOUND 11

ULONG MAPISendMail(uintptr_t session, uintptr_t uiParam, MapiMessage *message, ULONG flags, ULONG reserved)
{
	long size[message->nFileCount + 1];
	ULONG i;

	for (i = 0; i < message->nFileCount; i++)
	{
		FILE *file = fopen(message->lpFiles[i].lpszPathName, "rb");
		if (!file)
			return MAPI_E_ATTACHMENT_NOT_FOUND;
		fseek(file, 0, SEEK_END);
		size[i] = ftell(file);
		fclose(file);
	}
	for (i = 0; i < message->nRecipCount; i++)
		printf("To: %s\n", message->lpRecips[i].lpszAddress);
	printf("Subject: %s\n%s\n", message->lpszSubject, message->lpszNoteText);
	for (i = 0; i < message->nFileCount; i++)
		printf("Attachment: %s (%s, %ld bytes)\n", message->lpFiles[i].lpszPathName, message->lpFiles[i].lpszFileName, size[i]);
	fflush(stdout);
	return 0;
}
