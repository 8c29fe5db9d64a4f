/*
 * Stand-in for the native unlha32 library, which is Windows-only. It exports the four functions
 * that UNLHA32.cs imports and hands the real work on to Debian's LHA tools, started with
 * fork/exec: lhasa (package lhasa) unpacks and jlha (package jlha-utils) packs.
 */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define STUB_VERSION 100

/* Own results, beside the tools' exit status */
#define ERROR_COMMAND 120 /* unknown command or missing path */
#define ERROR_TARGET 121  /* the pack target does not exist */
#define ERROR_TOOL 127    /* the tool cannot start */

static int running;

unsigned short UnlhaGetVersion(void)
{
    return STUB_VERSION;
}

int UnlhaGetRunning(void)
{
    return running;
}

/* The library's folder separator is '\' */
static char *to_path(char *s)
{
    for (char *p = s; *p; p++)
        if (*p == '\\')
            *p = '/';
    return s;
}

int UnlhaCheckArchive(const char *file, int mode)
{
    char name[PATH_MAX], head[7];
    FILE *f;
    size_t n;

    (void)mode;
    snprintf(name, sizeof name, "%s", file);
    if (!(f = fopen(to_path(name), "rb")))
        return 0;
    n = fread(head, 1, sizeof head, f);
    fclose(f);
    /* An LHA header holds a method id such as -lh5- at byte 2 */
    return n == sizeof head && head[2] == '-' && head[3] == 'l'
        && (head[4] == 'h' || head[4] == 'z') && head[6] == '-';
}

/* Splits the command line in place: the command word, switches starting with '-', then the paths,
   each in double quotes when it holds a space. Returns the number of paths. */
static int split(char *s, char **command, char **paths, int max)
{
    int n = 0;

    *command = NULL;
    for (;;) {
        char *token, *end;

        s += strspn(s, " ");
        if (!*s)
            return n;
        if (*s == '"') {
            token = ++s;
            end = strchr(s, '"');
        } else {
            token = s;
            end = strchr(s, ' ');
        }
        s = end ? end + 1 : token + strlen(token);
        if (end)
            *end = '\0';
        if (!*command)
            *command = token;
        else if (*token == '-' && n == 0)
            continue; /* switches have no effect here */
        else if (n < max)
            paths[n++] = to_path(token);
        else
            n++;
    }
}

/* Runs the tool in dir, or in this folder when dir is NULL, and returns its exit status */
static int run(char **argv, const char *dir)
{
    int status;
    pid_t pid = fork();

    if (pid == 0) {
        if (dir && chdir(dir) != 0)
            _exit(ERROR_TARGET);
        execvp(argv[0], argv);
        _exit(ERROR_TOOL);
    }
    if (pid < 0 || waitpid(pid, &status, 0) != pid)
        return ERROR_TOOL;
    return WIFEXITED(status) ? WEXITSTATUS(status) : ERROR_TOOL;
}

static int not_dots(const struct dirent *entry)
{
    return strcmp(entry->d_name, ".") != 0 && strcmp(entry->d_name, "..") != 0;
}

/* e archive dir: unpacks every entry, with its folders, into dir */
static int extract(char **paths)
{
    char dir[PATH_MAX + 4];
    char *argv[] = { "lhasa", dir, paths[0], NULL };

    snprintf(dir, sizeof dir, "xfw=%s", paths[1]);
    return run(argv, NULL);
}

/* a archive base target: packs target, or all of base's contents for *.*, from base */
static int add(char **paths)
{
    char archive[PATH_MAX] = "", target[PATH_MAX * 2];
    struct dirent **entries = NULL;
    int i, count = 1, result;

    if (paths[0][0] != '/' && getcwd(archive, sizeof archive - 1))
        strcat(archive, "/");
    strncat(archive, paths[0], sizeof archive - strlen(archive) - 1);
    if (strcmp(paths[2], "*.*") == 0) {
        if ((count = scandir(paths[1], &entries, not_dots, alphasort)) <= 0)
            return ERROR_TARGET;
    } else {
        snprintf(target, sizeof target, "%s/%s", paths[1], paths[2]);
        if (access(target, F_OK) != 0)
            return ERROR_TARGET;
    }
    char *argv[count + 4];
    argv[0] = "jlha";
    argv[1] = "a";
    argv[2] = archive;
    for (i = 0; i < count; i++)
        argv[3 + i] = entries ? entries[i]->d_name : paths[2];
    argv[3 + count] = NULL;
    result = run(argv, paths[1]);
    for (i = 0; entries && i < count; i++)
        free(entries[i]);
    free(entries);
    return result;
}

int Unlha(int hwnd, const char *cmdline, char *output, int size)
{
    char *line = strdup(cmdline), *command, *paths[3];
    int n = split(line, &command, paths, 3), result = ERROR_COMMAND;

    (void)hwnd;
    running = 1;
    if (command && strcmp(command, "e") == 0 && n == 2)
        result = extract(paths);
    else if (command && strcmp(command, "a") == 0 && n == 3)
        result = add(paths);
    running = 0;
    if (output && size > 0)
        snprintf(output, size, "%d", result);
    free(line);
    return result;
}
