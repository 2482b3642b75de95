/*
 * Workaround for the test environment (a stand-in between Mono and libcups), not part of the product.
 * The program prints to a printer by its Windows name, "Microsoft Print to PDF". A CUPS queue name
 * cannot hold spaces, so the queue is Microsoft_Print_to_PDF with that name as its description
 * (printer-info, stubs/yazici-kur.sh), and Mono's System.Drawing lists printers by queue name only.
 * Under Mono, PrintToFile also leaves PostScript in the file named and sends that file to the queue.
 *
 * Mono's System.Drawing calls these functions in place of five libcups ones (the dllentry lines that
 * cups-kur.sh writes to System.Drawing's assembly configuration); its other libcups calls go to
 * libcups itself. They carry other names so that libcups's own calls never reach them.
 * - cupsGetDests: a destination whose description is its queue name with spaces for underscores
 *   is listed under its description. Mono gets a copy of the list; cupsFreeDests frees both.
 * - cupsGetPPD, cupsPrintFile: a name with spaces is that of such a queue: spaces become underscores.
 * - cupsPrintFile on a cups-pdf queue (device-uri cups-pdf:) with a file that is not Mono's spool
 *   file (cupsTempFd), i.e. PrintToFile: the PostScript Mono wrote there is turned into PDF in place
 *   with Ghostscript (the converter cups-pdf itself uses) and nothing is sent, as Windows writes
 *   the printer's output to the file only.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <spawn.h>
#include <stddef.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

typedef struct { char *name, *value; } cups_option_t;
typedef struct { char *name, *instance; int is_default, num_options; cups_option_t *options; } cups_dest_t;

int cupsGetDests (cups_dest_t **dests);
void cupsFreeDests (int num_dests, cups_dest_t *dests);
cups_dest_t *cupsGetNamedDest (void *http, const char *name, const char *instance);
const char *cupsGetOption (const char *name, int num_options, cups_option_t *options);
int cupsTempFd (char *filename, int len);
const char *cupsGetPPD (const char *name);
int cupsPrintFile (const char *name, const char *filename, const char *title, int num_options, cups_option_t *options);

extern char **environ;

/* The copy Mono is given: its destinations follow the list libcups made. */
typedef struct { cups_dest_t *asil; int n; cups_dest_t d[]; } Liste;

static __thread char son_gecici[1024];   /* the last spool file name cupsTempFd gave on this thread */

/* The queue name for a printer name: spaces become underscores (buf holds the result). */
static const char *
kuyruk (const char *ad, char *buf, size_t boy)
{
	if (!ad || !strchr (ad, ' ') || strlen (ad) >= boy)
		return ad;
	for (size_t i = 0; (buf[i] = ad[i] == ' ' ? '_' : ad[i]); i++)
		;
	return buf;
}

int
cupsad_GetDests (cups_dest_t **dests)
{
	cups_dest_t *asil = NULL;
	int n = cupsGetDests (&asil);
	Liste *l = malloc (sizeof *l + (n > 0 ? n : 0) * sizeof (cups_dest_t));
	if (!l) {
		cupsFreeDests (n, asil);
		*dests = NULL;
		return 0;
	}
	l->asil = asil;
	l->n = n;
	for (int i = 0; i < n; i++) {
		char buf[256];
		const char *ack = cupsGetOption ("printer-info", asil[i].num_options, asil[i].options);
		l->d[i] = asil[i];
		if (ack && kuyruk (ack, buf, sizeof buf) != ack && !strcmp (buf, asil[i].name))
			l->d[i].name = (char *) ack;   /* owned by the real list, freed with it */
	}
	*dests = l->d;
	return n;
}

void
cupsad_FreeDests (int num_dests, cups_dest_t *dests)
{
	if (!dests)
		return;
	Liste *l = (Liste *) ((char *) dests - offsetof (Liste, d));
	cupsFreeDests (l->n, l->asil);
	free (l);
}

int
cupsad_TempFd (char *filename, int len)
{
	int fd = cupsTempFd (filename, len);
	if (fd >= 0)
		snprintf (son_gecici, sizeof son_gecici, "%s", filename);
	return fd;
}

const char *
cupsad_GetPPD (const char *name)
{
	char buf[256];
	return cupsGetPPD (kuyruk (name, buf, sizeof buf));
}

static int
pdf_kuyrugu (const char *ad)
{
	cups_dest_t *d = cupsGetNamedDest (NULL, ad, NULL);
	const char *uri = d ? cupsGetOption ("device-uri", d->num_options, d->options) : NULL;
	int evet = uri && !strncmp (uri, "cups-pdf:", 9);
	if (d)
		cupsFreeDests (1, d);
	return evet;
}

/* PostScript file -> PDF in place: gs writes beside it, then the result takes its name. */
static int
pdfe_cevir (const char *dosya)
{
	char gec[4096], arg[8192 + 16] = "-sOutputFile=";
	int fd, durum = -1;
	pid_t pid;
	struct stat st;
	if (stat (dosya, &st) < 0 || snprintf (gec, sizeof gec, "%s.XXXXXX", dosya) >= (int) sizeof gec || (fd = mkstemp (gec)) < 0)
		return 0;
	fchmod (fd, st.st_mode & 07777);   /* the PDF keeps the mode Mono's file was given */
	close (fd);
	for (char *s = gec, *o = arg + strlen (arg); (*o++ = *s); s++)   /* gs reads % in a name as a page number */
		if (*s == '%')
			*o++ = '%';
	char *argv[] = { "gs", "-q", "-dSAFER", "-dBATCH", "-dNOPAUSE", "-sDEVICE=pdfwrite",
			 "-dAutoRotatePages=/None", arg, "-f", (char *) dosya, NULL };
	if (posix_spawnp (&pid, "gs", NULL, NULL, argv, environ) == 0)
		while (waitpid (pid, &durum, 0) < 0 && errno == EINTR)
			;
	if (durum == 0 && rename (gec, dosya) == 0)
		return 1;
	unlink (gec);
	return 0;
}

int
cupsad_PrintFile (const char *name, const char *filename, const char *title, int num_options, cups_option_t *options)
{
	char buf[256];
	const char *q = kuyruk (name, buf, sizeof buf);
	if (filename && strcmp (filename, son_gecici) && pdf_kuyrugu (q))
		return pdfe_cevir (filename);   /* no job: 1 when the file now holds the PDF */
	return cupsPrintFile (q, filename, title, num_options, options);
}
