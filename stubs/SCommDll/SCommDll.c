/*
 * STAND-IN for the native communication driver SCommDll*.dll that 023 SCommNative's run-time
 * client imports (the 18 exports, same argument shapes, same PCD open data layout). Instead of
 * reaching a PCD over a port it keeps one PCD's media in memory: registers, timers, counters,
 * inputs/outputs, flags, texts, DBs and a running clock, so that what is written is read back.
 * The PCD runs (status RUN) and has no program blocks. Connections are numbers handed out by
 * open; calls on a number that is not open answer PCD_NOTOPEN. No callback window is used: every
 * call completes synchronously. The web server pass-through is not implemented (DRV_NOIMP).
 * Built with gcc into a shared object named SCommDll.dll (see Makefile).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int BOOL;

enum { PCD_OK = 0, PCD_BADPARM = 10, PCD_OUTOFMEM = 12, PCD_INUSE = 9, PCD_NOTOPEN = 35, DRV_NOIMP = 103 };
enum { PCD_RUN = 2 };
enum { MAXCPU = 6, MAXREG = 16383, MAXIO = 8191, MAXFLAG = 8191, MAXTC = 1599,
       MAXTEXT = 8191, MAXTEXTLEN = 3072, MAXDB = 8191, MAXDBLEN = 16384, MAXCONN = 16 };

typedef struct { uint16_t SbusStation, FdlStation, TcpPort; uint32_t IpAddress; } ReqStation;

/* the layout of 023 INTPcdOpenData (sequential, ANSI strings, BOOL = 4 bytes) */
typedef struct {
	int16_t Port, Device;
	BOOL bPguMode;
	int32_t SbusMode, Protocol, BaudRate;
	uint32_t TsDelay, TnDelay, Timeout, BreakLen, UartFifoLen;
	BOOL bDontClose, bPortOpen, bConnected;
	int32_t dwType;
	char Channel[64], Section[64];
	int32_t ModeToTry;
	uint32_t Cpu;
	BOOL bAutoStn;
	uint32_t Retry;
	char DeviceName[64];
	BOOL bUseModem, bAutoAnswer;
	char PhoneNumber[64];
	uint32_t CountryCode, AreaCode;
	char Location[64];
	BOOL bUseDialing;
	uint32_t DialRetry;
	BOOL bBues;
	void *hPWDlgParentWnd;
	ReqStation ReqestedStation;
	int16_t SrcSap, DstSap, BDstSap;
	uint8_t vals[70];
} PcdOpenData;

typedef struct { uint16_t WeekOfYear, DayOfWeek, Year, Month, Day, Hour, Minute, Second; } PcdClock;

_Static_assert(sizeof(PcdClock) == 16, "PcdClock layout");
_Static_assert(sizeof(void *) != 8 || sizeof(PcdOpenData) == 520, "PcdOpenData layout");

/* the PCD */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int32_t regs[MAXREG + 1], timers[MAXTC + 1], counters[MAXTC + 1];
static char io[MAXIO + 1], flags[MAXFLAG + 1];
static struct { char *text; uint32_t len; } texts[MAXTEXT + 1];
static struct { int32_t *items; uint32_t len; } dbs[MAXDB + 1];
static long clockOffset;
static BOOL clockSet;
static int conns[MAXCONN];
static int nextConn = 1;

static int isOpen(int conn)
{
	for (int i = 0; i < MAXCONN; i++)
		if (conn != 0 && conns[i] == conn) return 1;
	return 0;
}

#define ENTER(conn) pthread_mutex_lock(&lock); if (!isOpen(conn)) { pthread_mutex_unlock(&lock); return PCD_NOTOPEN; }
#define LEAVE(rc) do { pthread_mutex_unlock(&lock); return (rc); } while (0)

static int openConn(int *conn, PcdOpenData *od)
{
	if (conn == NULL || od == NULL) return PCD_BADPARM;
	pthread_mutex_lock(&lock);
	for (int i = 0; i < MAXCONN; i++) {
		if (conns[i] == 0) {
			conns[i] = *conn = nextConn++;
			od->bPortOpen = od->bConnected = 1;
			LEAVE(PCD_OK);
		}
	}
	LEAVE(PCD_INUSE);
}

int PcdConnectChannel(int *conn, PcdOpenData *od, uint32_t wFlags, void *hwnd) { return openConn(conn, od); }
int PcdComOpen(int *conn, PcdOpenData *od, uint32_t wFlags, void *hwnd) { return openConn(conn, od); }

int PcdComClose(int conn, uint32_t wFlags, void *hwnd)
{
	ENTER(conn);
	for (int i = 0; i < MAXCONN; i++)
		if (conns[i] == conn) conns[i] = 0;
	LEAVE(PCD_OK);
}

int PcdComUnloadDrv(BOOL bUnloadOnLastClose)
{
	pthread_mutex_lock(&lock);
	if (!bUnloadOnLastClose) memset(conns, 0, sizeof conns);
	LEAVE(PCD_OK);
}

int PcdRdStatus(int conn, uint32_t cpu, int *status)
{
	ENTER(conn);
	if (cpu > MAXCPU || status == NULL) LEAVE(PCD_BADPARM);
	*status = PCD_RUN;
	LEAVE(PCD_OK);
}

int PcdRdVersion(int conn, char *buf)
{
	ENTER(conn);
	strcpy(buf, "STUB-1.0"); /* the caller's buffer holds 10 characters */
	LEAVE(PCD_OK);
}

/* registers, timers, counters: 32-bit words */
static int32_t *words(uint32_t type, uint32_t addr, uint32_t count)
{
	int32_t *m; uint32_t max;
	switch (type) {
	case 'R': m = regs; max = MAXREG; break;
	case 'T': m = timers; max = MAXTC; break;
	case 'C': m = counters; max = MAXTC; break;
	default: return NULL;
	}
	return (count == 0 || addr > max || count > max - addr + 1) ? NULL : m + addr;
}

int PcdRdRTC(int conn, uint32_t type, uint32_t addr, uint32_t count, int32_t *data)
{
	ENTER(conn);
	int32_t *m = words(type, addr, count);
	if (m == NULL || data == NULL) LEAVE(PCD_BADPARM);
	memcpy(data, m, count * sizeof *m);
	LEAVE(PCD_OK);
}

int PcdWrRTC(int conn, uint32_t type, uint32_t addr, uint32_t count, int32_t *data)
{
	ENTER(conn);
	int32_t *m = words(type, addr, count);
	if (m == NULL || data == NULL) LEAVE(PCD_BADPARM);
	memcpy(m, data, count * sizeof *m);
	LEAVE(PCD_OK);
}

/* inputs and outputs (one address space), flags: bits as the characters '0' and '1' */
static char *bits(uint32_t type, uint32_t addr, uint32_t count, int write)
{
	char *m; uint32_t max;
	switch (type) {
	case 'I': if (write) return NULL; /* fall through */
	case 'O': m = io; max = MAXIO; break;
	case 'F': m = flags; max = MAXFLAG; break;
	default: return NULL;
	}
	return (count == 0 || addr > max || count > max - addr + 1) ? NULL : m + addr;
}

int PcdRdIOF(int conn, uint32_t type, uint32_t addr, uint32_t count, char *data)
{
	ENTER(conn);
	char *m = bits(type, addr, count, 0);
	if (m == NULL || data == NULL) LEAVE(PCD_BADPARM);
	for (uint32_t i = 0; i < count; i++) data[i] = m[i] ? '1' : '0';
	LEAVE(PCD_OK);
}

int PcdWrOF(int conn, uint32_t type, uint32_t addr, uint32_t count, char *data)
{
	ENTER(conn);
	char *m = bits(type, addr, count, 1);
	if (m == NULL || data == NULL) LEAVE(PCD_BADPARM);
	for (uint32_t i = 0; i < count; i++) m[i] = data[i] == '1';
	LEAVE(PCD_OK);
}

/* the clock runs on from what was written (first read: the machine's local time) */
int PcdRdClock(int conn, PcdClock *c)
{
	ENTER(conn);
	time_t now = time(NULL), t;
	struct tm tm;
	if (!clockSet) { localtime_r(&now, &tm); clockOffset = (long)(timegm(&tm) - now); clockSet = 1; }
	t = now + clockOffset;
	gmtime_r(&t, &tm);
	char week[4];
	strftime(week, sizeof week, "%V", &tm);
	c->WeekOfYear = (uint16_t)atoi(week);
	c->DayOfWeek = tm.tm_wday;
	c->Year = tm.tm_year + 1900; c->Month = tm.tm_mon + 1; c->Day = tm.tm_mday;
	c->Hour = tm.tm_hour; c->Minute = tm.tm_min; c->Second = tm.tm_sec;
	LEAVE(PCD_OK);
}

int PcdWrClock(int conn, PcdClock *c)
{
	ENTER(conn);
	if (c->Year < 1980 || c->Year > 2079 || c->Month < 1 || c->Month > 12 || c->Day < 1 || c->Day > 31
	    || c->Hour > 23 || c->Minute > 59 || c->Second > 59) LEAVE(PCD_BADPARM);
	struct tm tm = { .tm_year = c->Year - 1900, .tm_mon = c->Month - 1, .tm_mday = c->Day,
	                 .tm_hour = c->Hour, .tm_min = c->Minute, .tm_sec = c->Second };
	clockOffset = (long)(timegm(&tm) - time(NULL));
	clockSet = 1;
	LEAVE(PCD_OK);
}

/* texts: as long as written; a gap before a write is filled with spaces */
int PcdRdTextChar(int conn, uint32_t number, uint32_t offset, uint32_t *len, char *buf)
{
	ENTER(conn);
	if (number > MAXTEXT || len == NULL || buf == NULL || offset > texts[number].len) LEAVE(PCD_BADPARM);
	uint32_t n = texts[number].len - offset;
	if (n > *len) n = *len;
	if (n > 0) memcpy(buf, texts[number].text + offset, n);
	buf[n] = 0;
	*len = n;
	LEAVE(PCD_OK);
}

int PcdWrTextChar(int conn, uint32_t number, uint32_t offset, uint32_t length, char *text)
{
	ENTER(conn);
	if (number > MAXTEXT || text == NULL || offset > MAXTEXTLEN || length > MAXTEXTLEN - offset) LEAVE(PCD_BADPARM);
	if (texts[number].text == NULL && (texts[number].text = malloc(MAXTEXTLEN)) == NULL) LEAVE(PCD_OUTOFMEM);
	if (offset > texts[number].len) memset(texts[number].text + texts[number].len, ' ', offset - texts[number].len);
	memcpy(texts[number].text + offset, text, length);
	if (offset + length > texts[number].len) texts[number].len = offset + length;
	LEAVE(PCD_OK);
}

/* DBs: items read 0 until written; a DB is as long as its highest written item */
int PcdRdDBItem(int conn, uint32_t number, uint32_t item, uint32_t *n, int32_t *data)
{
	ENTER(conn);
	if (number > MAXDB || n == NULL || data == NULL || item >= MAXDBLEN || *n > MAXDBLEN - item) LEAVE(PCD_BADPARM);
	for (uint32_t i = 0; i < *n; i++)
		data[i] = item + i < dbs[number].len ? dbs[number].items[item + i] : 0;
	LEAVE(PCD_OK);
}

int PcdWrDBItem(int conn, uint32_t number, uint32_t item, uint32_t n, int32_t *data)
{
	ENTER(conn);
	if (number > MAXDB || data == NULL || item >= MAXDBLEN || n > MAXDBLEN - item) LEAVE(PCD_BADPARM);
	if (dbs[number].items == NULL && (dbs[number].items = calloc(MAXDBLEN, sizeof(int32_t))) == NULL) LEAVE(PCD_OUTOFMEM);
	memcpy(dbs[number].items + item, data, n * sizeof(int32_t));
	if (item + n > dbs[number].len) dbs[number].len = item + n;
	LEAVE(PCD_OK);
}

/* sizes of count blocks from number on: texts ('X') in characters, DBs ('D') in items, others 0 */
int PcdRdBlockSize(int conn, uint32_t type, uint32_t number, uint32_t count, int32_t *data)
{
	ENTER(conn);
	if (data == NULL) LEAVE(PCD_BADPARM);
	for (uint32_t i = 0; i < count; i++) {
		uint32_t b = number + i;
		data[i] = type == 'X' && b <= MAXTEXT ? (int32_t)texts[b].len
		        : type == 'D' && b <= MAXDB ? (int32_t)dbs[b].len : 0;
	}
	LEAVE(PCD_OK);
}

int PcdWebServerSComm(int conn, uint32_t rid, uint32_t packN, uint8_t *src, uint32_t srcSize,
                      uint32_t *aid, uint8_t *dst, uint32_t *dstSize)
{
	ENTER(conn);
	LEAVE(DRV_NOIMP);
}
