/*
 * Stand-in for Windows Installer (msi.dll), for running iChain under Mono on Linux.
 * Not used on Windows. Only the entry points that the WiX DTF assembly calls on
 * iChain's paths. The database part hands the SQL to Debian's libmsi; the install
 * part installs no files: it writes what it was asked to do into the MSI log.
 * Built as libmsi.dll.so beside iChain.exe, where Mono finds it for "msi.dll".
 */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <stdarg.h>
#include <libmsi.h>

#define ERROR_SUCCESS                    0
#define ERROR_INVALID_HANDLE             6
#define ERROR_OPEN_FAILED                110
#define ERROR_MORE_DATA                  234
#define ERROR_NO_MORE_ITEMS              259
#define ERROR_BAD_QUERY_SYNTAX           1615
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_FAILED            1627

#define HANDLE_BASE 0x1000
#define HANDLE_MAX  256

static gpointer s_aObjects[HANDLE_MAX];
static guint    s_iUILevel = 5; /* INSTALLUILEVEL_FULL, Windows Installer's default */
static gchar   *s_sLogFile;
static gboolean s_bAppend;

static int NewHandle(gpointer pObject)
{
    for (int i = 0; i < HANDLE_MAX; i++)
    {
        if (!s_aObjects[i])
        {
            s_aObjects[i] = pObject;
            return HANDLE_BASE + i;
        }
    }
    g_object_unref(pObject);
    return 0;
}

static gpointer GetObject(int hAny)
{
    if (hAny < HANDLE_BASE || hAny >= HANDLE_BASE + HANDLE_MAX)
    {
        return NULL;
    }
    return s_aObjects[hAny - HANDLE_BASE];
}

static gchar *ToUtf8(const gunichar2 *sText)
{
    return sText ? g_utf16_to_utf8(sText, -1, NULL, NULL, NULL) : NULL;
}

static LibmsiDatabase *OpenReadOnly(const gchar *sPath)
{
    return sPath ? libmsi_database_new(sPath, LIBMSI_DB_FLAGS_READONLY, NULL, NULL) : NULL;
}

/* Appends one line to the log that MsiEnableLogW named; the first line after it replaces the file unless it asked to append. */
static void WriteLog(const char *sFormat, ...)
{
    if (!s_sLogFile)
    {
        return;
    }
    FILE *f = fopen(s_sLogFile, s_bAppend ? "a" : "w");
    s_bAppend = TRUE;
    if (!f)
    {
        return;
    }
    va_list args;
    va_start(args, sFormat);
    vfprintf(f, sFormat, args);
    va_end(args);
    fputc('\n', f);
    fclose(f);
}

guint MsiOpenDatabaseW(const gunichar2 *szDatabasePath, intptr_t iOpenMode, int *phDatabase)
{
    gchar *sPath = ToUtf8(szDatabasePath);
    LibmsiDatabase *db = OpenReadOnly(sPath);
    g_free(sPath);
    if (!db)
    {
        return ERROR_OPEN_FAILED;
    }
    *phDatabase = NewHandle(db);
    return ERROR_SUCCESS;
}

guint MsiDatabaseOpenViewW(int hDatabase, const gunichar2 *szQuery, int *phView)
{
    LibmsiDatabase *db = GetObject(hDatabase);
    if (!db)
    {
        return ERROR_INVALID_HANDLE;
    }
    gchar *sQuery = ToUtf8(szQuery);
    LibmsiQuery *query = libmsi_query_new(db, sQuery, NULL);
    g_free(sQuery);
    if (!query)
    {
        return ERROR_BAD_QUERY_SYNTAX;
    }
    *phView = NewHandle(query);
    return ERROR_SUCCESS;
}

guint MsiViewExecute(int hView, int hRecord)
{
    LibmsiQuery *query = GetObject(hView);
    if (!query)
    {
        return ERROR_INVALID_HANDLE;
    }
    return libmsi_query_execute(query, GetObject(hRecord), NULL) ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

guint MsiViewFetch(int hView, int *phRecord)
{
    LibmsiQuery *query = GetObject(hView);
    if (!query)
    {
        return ERROR_INVALID_HANDLE;
    }
    GError *error = NULL;
    LibmsiRecord *rec = libmsi_query_fetch(query, &error);
    if (!rec)
    {
        guint iResult = error ? ERROR_FUNCTION_FAILED : ERROR_NO_MORE_ITEMS;
        g_clear_error(&error);
        return iResult;
    }
    *phRecord = NewHandle(rec);
    return ERROR_SUCCESS;
}

guint MsiRecordGetFieldCount(int hRecord)
{
    LibmsiRecord *rec = GetObject(hRecord);
    return rec ? libmsi_record_get_field_count(rec) : (guint)-1;
}

guint MsiRecordGetStringW(int hRecord, guint iField, gunichar2 *szValueBuf, guint *pcchValueBuf)
{
    LibmsiRecord *rec = GetObject(hRecord);
    if (!rec)
    {
        return ERROR_INVALID_HANDLE;
    }
    gchar *sValue = libmsi_record_get_string(rec, iField);
    glong iLen = 0;
    gunichar2 *sWide = g_utf8_to_utf16(sValue ? sValue : "", -1, NULL, &iLen, NULL);
    g_free(sValue);
    guint iResult = ERROR_SUCCESS;
    if (szValueBuf)
    {
        if (*pcchValueBuf > (guint)iLen)
        {
            memcpy(szValueBuf, sWide, (iLen + 1) * sizeof(gunichar2));
        }
        else
        {
            iResult = ERROR_MORE_DATA;
        }
    }
    *pcchValueBuf = (guint)iLen;
    g_free(sWide);
    return iResult;
}

guint MsiCloseHandle(int hAny)
{
    gpointer pObject = GetObject(hAny);
    if (pObject)
    {
        s_aObjects[hAny - HANDLE_BASE] = NULL;
        g_object_unref(pObject);
    }
    return ERROR_SUCCESS;
}

int MsiGetLastErrorRecord(void)
{
    return 0;
}

guint MsiJoinTransaction(int hTransaction, int iAttributes, intptr_t *phChangeOfOwnerEvent)
{
    *phChangeOfOwnerEvent = 0;
    return ERROR_SUCCESS;
}

guint MsiEndTransaction(int iTransactionState)
{
    WriteLog("=== Transaction %s ===", iTransactionState == 1 ? "committed" : "rolled back");
    return ERROR_SUCCESS;
}

guint MsiSetInternalUI(guint iUILevel, intptr_t *phWnd)
{
    guint iPrevious = s_iUILevel;
    if (iUILevel != 0)
    {
        s_iUILevel = iUILevel;
    }
    return iPrevious;
}

guint MsiEnableLogW(guint iLogMode, const gunichar2 *szLogFile, guint iLogAttributes)
{
    g_free(s_sLogFile);
    s_sLogFile = ToUtf8(szLogFile);
    s_bAppend = (iLogAttributes & 1) != 0; /* INSTALLLOGATTRIBUTES_APPEND */
    return ERROR_SUCCESS;
}

guint MsiInstallProductW(const gunichar2 *szPackagePath, const gunichar2 *szCommandLine)
{
    gchar *sPackage = ToUtf8(szPackagePath);
    LibmsiDatabase *db = OpenReadOnly(sPackage);
    if (!db)
    {
        g_free(sPackage);
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    }
    g_object_unref(db);
    gchar *sCommandLine = ToUtf8(szCommandLine);
    WriteLog("=== Installing package: %s ===", sPackage);
    WriteLog("UI level: %u", s_iUILevel);
    WriteLog("Command line: %s", sCommandLine ? sCommandLine : "");
    g_free(sCommandLine);
    g_free(sPackage);
    return ERROR_SUCCESS;
}
