/*
 * Stand-in for the native B++ library (bpplibu_64.dll / bpplib_64.dll), which can't be had here.
 * It compiles and runs a tiny line language behind the same 20 entry points that Bp2VM declares:
 *
 *   func NAME ... end    a function
 *   print TEXT           TEXT and a line end go to the VM's printer
 *   read                 one line of the current input goes to the VM's printer
 *   return VALUE         VALUE as a decimal whole number becomes the int result
 *
 * In TEXT and VALUE, $1..$9 stand for the run's arguments and $NAME for a predefined symbol.
 * Strings cross as UTF-16 and are handled as UTF-8 inside; bool is a 4-byte int.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar16;
typedef void (*printer_t)(const wchar16 *text);
typedef int (*input_t)(void);
typedef int (*vm_proc_t)(void *vm);
typedef int (*line_proc_t)(void *vm, const wchar16 *fileName, int lineNumber);

enum { KIND_UNKNOWN, KIND_FUNC, KIND_END, KIND_PRINT, KIND_READ, KIND_RETURN };

typedef struct
{
    int line;
    int kind;
    char *text;
    const char *arg;
} stmt_t;

typedef struct
{
    char *name;
    stmt_t *stmts;
    int count;
} func_t;

typedef struct
{
    char *file;
    int lineInfo;
    func_t *funcs;
    int count;
} module_t;

typedef struct
{
    char *name;
    char *value;
} symbol_t;

typedef struct
{
    printer_t printer;
    symbol_t *symbols;
    int symbolCount;
    module_t module;
    int lineInfo;
    int localVarInfo;
    vm_proc_t dbgWait;
    vm_proc_t breakRequest;
    line_proc_t lineChanged;
    input_t input;
    int result;
    volatile int cancel;
} vm_t;

#define MODULE_MAGIC "BPPMODULE"

static char *to_utf8(const wchar16 *w)
{
    size_t n = 0, i;
    char *s, *p;
    static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };

    if (!w)
        return NULL;
    while (w[n])
        n++;
    p = s = malloc(n * 3 + 1);
    for (i = 0; i < n; i++)
    {
        uint32_t c = w[i];

        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else
        {
            int more = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;

            *p++ = lead[more] | (c >> (6 * more));
            while (more--)
                *p++ = 0x80 | ((c >> (6 * more)) & 0x3F);
        }
    }
    *p = 0;
    return s;
}

static wchar16 *to_utf16(const char *s)
{
    const unsigned char *p = (const unsigned char *)s;
    wchar16 *w = malloc((strlen(s) + 1) * sizeof(wchar16)), *q = w;

    while (*p)
    {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;

        if (more)
            c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000)
        {
            *q++ = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        *q++ = c;
    }
    *q = 0;
    return w;
}

/* Formats a message and hands it to the printer as UTF-16; a zero printer drops it. */
static void emit(printer_t printer, const char *format, ...)
{
    va_list args;
    char *text;
    wchar16 *w;

    if (!printer)
        return;
    va_start(args, format);
    if (vasprintf(&text, format, args) >= 0)
    {
        w = to_utf16(text);
        printer(w);
        free(w);
        free(text);
    }
    va_end(args);
}

static char *trim(char *s)
{
    char *e = s + strlen(s);

    while (isspace((unsigned char)*s))
        s++;
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

/* Reads the keyword of a trimmed statement; *arg is set to the text after it. */
static int classify(const char *text, const char **arg)
{
    static const char *words[] = { "", "func", "end", "print", "read", "return" };
    size_t len = strcspn(text, " \t");
    int kind;

    *arg = text + len + strspn(text + len, " \t");
    for (kind = KIND_RETURN; kind > KIND_UNKNOWN; kind--)
        if (strlen(words[kind]) == len && !strncmp(text, words[kind], len))
            break;
    return kind;
}

static func_t *add_func(module_t *m, const char *name)
{
    func_t *f;

    m->funcs = realloc(m->funcs, (m->count + 1) * sizeof(func_t));
    f = &m->funcs[m->count++];
    f->name = strdup(name);
    f->stmts = NULL;
    f->count = 0;
    return f;
}

static void add_stmt(func_t *f, int line, const char *text)
{
    stmt_t *s;

    f->stmts = realloc(f->stmts, (f->count + 1) * sizeof(stmt_t));
    s = &f->stmts[f->count++];
    s->line = line;
    s->text = strdup(text);
    s->kind = classify(s->text, &s->arg);
}

static void free_module(module_t *m)
{
    int i, j;

    for (i = 0; i < m->count; i++)
    {
        for (j = 0; j < m->funcs[i].count; j++)
            free(m->funcs[i].stmts[j].text);
        free(m->funcs[i].stmts);
        free(m->funcs[i].name);
    }
    free(m->funcs);
    free(m->file);
    memset(m, 0, sizeof(*m));
}

static void clear_symbols(vm_t *vm)
{
    int i;

    for (i = 0; i < vm->symbolCount; i++)
    {
        free(vm->symbols[i].name);
        free(vm->symbols[i].value);
    }
    free(vm->symbols);
    vm->symbols = NULL;
    vm->symbolCount = 0;
}

static int compile(vm_t *vm, const char *src, const char *file, int showInfo, int decode,
    printer_t errPrinter, printer_t dbgPrinter)
{
    module_t m = { strdup(file), vm->lineInfo, NULL, 0 };
    char *copy = strdup(src), *line = copy, *next;
    int lineNo = 0, funcLine = 0, inFunc = 0, errors = 0, i, j;

    for (; line; line = next)
    {
        const char *text, *arg;
        int kind;

        next = strchr(line, '\n');
        if (next)
            *next++ = 0;
        lineNo++;
        text = trim(line);
        if (!*text)
            continue;
        kind = classify(text, &arg);
        if (kind == KIND_FUNC && inFunc)
            emit(errPrinter, "%s(%d): error: func inside a function\n", file, lineNo), errors++;
        else if (kind == KIND_FUNC && !*arg)
            emit(errPrinter, "%s(%d): error: func without a name\n", file, lineNo), errors++;
        else if (kind == KIND_FUNC)
        {
            add_func(&m, arg);
            inFunc = 1;
            funcLine = lineNo;
        }
        else if (!inFunc)
            emit(errPrinter, "%s(%d): error: statement outside a function\n", file, lineNo), errors++;
        else if (kind == KIND_END)
            inFunc = 0;
        else if (kind == KIND_UNKNOWN)
            emit(errPrinter, "%s(%d): error: unknown statement '%.*s'\n", file, lineNo,
                (int)strcspn(text, " \t"), text), errors++;
        else
            add_stmt(&m.funcs[m.count - 1], lineNo, text);
    }
    free(copy);
    if (inFunc)
        emit(errPrinter, "%s(%d): error: function %s has no end\n", file, funcLine,
            m.funcs[m.count - 1].name), errors++;

    free_module(&vm->module);
    if (errors)
    {
        free_module(&m);
        return 0;
    }
    vm->module = m;
    if (showInfo)
        emit(vm->printer, "%d functions compiled\n", m.count);
    for (i = 0; decode && i < m.count; i++)
        for (j = 0; j < m.funcs[i].count; j++)
            emit(dbgPrinter, "%s(%d): %s\n", m.funcs[i].name, m.funcs[i].stmts[j].line,
                m.funcs[i].stmts[j].text);
    return 1;
}

/* Replaces $1..$9 with the run's arguments and $NAME with a predefined symbol's value. */
static char *expand(vm_t *vm, const char *text, int argc, char **argv)
{
    char *result;
    size_t size;
    FILE *out = open_memstream(&result, &size);

    while (*text)
    {
        size_t len;
        int i;

        if (*text != '$')
        {
            fputc(*text++, out);
            continue;
        }
        if (text[1] >= '1' && text[1] <= '9')
        {
            i = text[1] - '1';
            if (i < argc && argv[i])
                fputs(argv[i], out);
            text += 2;
            continue;
        }
        for (len = 1; isalnum((unsigned char)text[len]) || text[len] == '_'; len++)
            ;
        for (i = 0; i < vm->symbolCount; i++)
            if (strlen(vm->symbols[i].name) == len - 1 && !strncmp(vm->symbols[i].name, text + 1, len - 1))
                break;
        if (len > 1 && i < vm->symbolCount)
            fputs(vm->symbols[i].value ? vm->symbols[i].value : "", out);
        else
            fwrite(text, 1, len, out);
        text += len;
    }
    fclose(out);
    return result;
}

/* Reads one line of the current input, up to its line end or the input's end. */
static char *read_line(input_t input)
{
    size_t cap = 64, n = 0;
    wchar16 *w = malloc(cap * sizeof(wchar16));
    char *line;
    int c;

    while ((c = input()) != -1 && c != '\n')
    {
        if (n + 1 == cap)
            w = realloc(w, (cap *= 2) * sizeof(wchar16));
        w[n++] = c;
    }
    if (n && w[n - 1] == '\r')
        n--;
    w[n] = 0;
    line = to_utf8(w);
    free(w);
    return line;
}

void *Bpp_CreateVM(printer_t printer)
{
    vm_t *vm = calloc(1, sizeof(vm_t));

    vm->printer = printer;
    return vm;
}

int Bpp_ReleaseVM(vm_t *vm)
{
    if (!vm)
        return 0;
    free_module(&vm->module);
    clear_symbols(vm);
    free(vm);
    return 1;
}

void Bpp_ClearPredefinedSymbols(vm_t *vm)
{
    clear_symbols(vm);
}

int Bpp_AddPredefinedSymbolW(vm_t *vm, const wchar16 *name, const wchar16 *value)
{
    vm->symbols = realloc(vm->symbols, (vm->symbolCount + 1) * sizeof(symbol_t));
    vm->symbols[vm->symbolCount].name = to_utf8(name);
    vm->symbols[vm->symbolCount].value = to_utf8(value);
    vm->symbolCount++;
    return 1;
}

int Bpp_CompileTextW(vm_t *vm, const wchar16 *src, int showInfo, int decode,
    printer_t errPrinter, printer_t dbgPrinter)
{
    char *text = to_utf8(src);
    int ok = compile(vm, text ? text : "", "<text>", showInfo, decode, errPrinter, dbgPrinter);

    free(text);
    return ok;
}

int Bpp_CompileFileW(vm_t *vm, const wchar16 *fileName, int showInfo, int decode,
    printer_t errPrinter, printer_t dbgPrinter)
{
    char *file = to_utf8(fileName), *text = NULL;
    size_t size = 0;
    FILE *in = fopen(file, "rb");
    int ok = 0;

    if (in)
    {
        ok = compile(vm, getdelim(&text, &size, 0, in) > 0 ? text : "", file, showInfo, decode,
            errPrinter, dbgPrinter);
        fclose(in);
    }
    else
    {
        emit(errPrinter, "%s: error: cannot open the file\n", file);
        free_module(&vm->module);
    }
    free(text);
    free(file);
    return ok;
}

void Bpp_SetGenerateLineInfo(vm_t *vm, int genInfo)
{
    vm->lineInfo = genInfo;
}

void Bpp_SetGenerateLocalVarInfo(vm_t *vm, int genInfo)
{
    vm->localVarInfo = genInfo;
}

int Bpp_ExecuteW(vm_t *vm, const wchar16 *funcName, int argc, const wchar16 **argv, int trace,
    printer_t errPrinter, printer_t dbgPrinter)
{
    char *name = to_utf8(funcName), **args = calloc(argc + 1, sizeof(char *));
    const char *file = vm->module.file;
    wchar16 *file16 = to_utf16(file ? file : "");
    func_t *f = NULL;
    int ok = 1, i;

    for (i = 0; i < argc; i++)
        args[i] = to_utf8(argv[i]);
    for (i = 0; i < vm->module.count && !f; i++)
        if (!strcmp(vm->module.funcs[i].name, name))
            f = &vm->module.funcs[i];
    if (!f)
    {
        emit(errPrinter, "error: no function '%s'\n", name);
        ok = 0;
    }
    for (i = 0; ok && i < f->count; i++)
    {
        stmt_t *s = &f->stmts[i];
        char *arg;

        if (vm->cancel)
        {
            vm->cancel = 0;
            emit(errPrinter, "%s(%d): error: cancelled\n", file, s->line);
            ok = 0;
            break;
        }
        if (vm->breakRequest && vm->breakRequest(vm) && vm->dbgWait && !vm->dbgWait(vm))
            ok = 0;
        else if (vm->module.lineInfo && vm->lineChanged && !vm->lineChanged(vm, file16, s->line))
            ok = 0;
        if (!ok)
            break;
        if (trace)
            emit(dbgPrinter, "%s(%d): %s\n", f->name, s->line, s->text);

        arg = expand(vm, s->arg, argc, args);
        if (s->kind == KIND_PRINT)
            emit(vm->printer, "%s\n", arg);
        else if (s->kind == KIND_READ && !vm->input)
        {
            emit(errPrinter, "%s(%d): error: no input\n", file, s->line);
            ok = 0;
        }
        else if (s->kind == KIND_READ)
        {
            char *line = read_line(vm->input);

            emit(vm->printer, "%s\n", line);
            free(line);
        }
        else if (s->kind == KIND_RETURN)
        {
            vm->result = (int)strtol(arg, NULL, 10);
            i = f->count;
        }
        free(arg);
    }

    for (i = 0; i < argc; i++)
        free(args[i]);
    free(args);
    free(file16);
    free(name);
    return ok;
}

int Bpp_GetIntResult(vm_t *vm)
{
    return vm->result;
}

void Bpp_Reinit(vm_t *vm)
{
    vm->result = 0;
    vm->cancel = 0;
}

void Bpp_Cancel(vm_t *vm)
{
    vm->cancel = 1;
}

vm_proc_t Bpp_SetDbgWaitProc(vm_t *vm, vm_proc_t proc)
{
    vm_proc_t old = vm->dbgWait;

    vm->dbgWait = proc;
    return old;
}

vm_proc_t Bpp_SetBreakRequestProc(vm_t *vm, vm_proc_t proc)
{
    vm_proc_t old = vm->breakRequest;

    vm->breakRequest = proc;
    return old;
}

line_proc_t Bpp_SetLineChangedProc(vm_t *vm, line_proc_t proc)
{
    line_proc_t old = vm->lineChanged;

    vm->lineChanged = proc;
    return old;
}

input_t Bpp_SetCurrentInput(vm_t *vm, input_t input)
{
    input_t old = vm->input;

    vm->input = input;
    return old;
}

/* A module file: a header with the line-info flag and the file name, then "F\tNAME" for each
 * function and "S\tLINE\tSTATEMENT" for each of its statements. */
int Bpp_WriteModuleW(vm_t *vm, const wchar16 *fileName)
{
    char *file = to_utf8(fileName);
    FILE *out = vm->module.count ? fopen(file, "wb") : NULL;
    int i, j;

    free(file);
    if (!out)
        return 0;
    fprintf(out, "%s\t%d\t%s\n", MODULE_MAGIC, vm->module.lineInfo, vm->module.file);
    for (i = 0; i < vm->module.count; i++)
    {
        fprintf(out, "F\t%s\n", vm->module.funcs[i].name);
        for (j = 0; j < vm->module.funcs[i].count; j++)
            fprintf(out, "S\t%d\t%s\n", vm->module.funcs[i].stmts[j].line, vm->module.funcs[i].stmts[j].text);
    }
    return fclose(out) == 0;
}

int Bpp_ReadModuleW(vm_t *vm, const wchar16 *fileName)
{
    char *file = to_utf8(fileName), *line = NULL;
    size_t size = 0;
    FILE *in = fopen(file, "rb");
    module_t m = { NULL, 0, NULL, 0 };
    int ok = 0, lineInfo, pos = 0;

    free(file);
    if (!in)
        return 0;
    if (getline(&line, &size, in) > 0 && sscanf(line, MODULE_MAGIC "\t%d\t%n", &lineInfo, &pos) == 1 && pos)
    {
        m.file = strdup(trim(line + pos));
        m.lineInfo = lineInfo;
        ok = 1;
    }
    while (ok && getline(&line, &size, in) > 0)
    {
        const char *arg;
        int lineNo;

        line[strcspn(line, "\n")] = 0;
        pos = 0;
        if (line[0] == 'F' && line[1] == '\t' && line[2])
            add_func(&m, line + 2);
        else if (m.count && sscanf(line, "S\t%d\t%n", &lineNo, &pos) == 1 && pos
            && classify(line + pos, &arg) >= KIND_PRINT)
            add_stmt(&m.funcs[m.count - 1], lineNo, line + pos);
        else
            ok = 0;
    }
    free(line);
    fclose(in);
    if (!ok || !m.count)
    {
        free_module(&m);
        return 0;
    }
    free_module(&vm->module);
    vm->module = m;
    return 1;
}

void Bpp_SetEnvW(const wchar16 *name, const wchar16 *value)
{
    char *n = to_utf8(name), *v = to_utf8(value);

    if (v)
        setenv(n, v, 1);
    else
        unsetenv(n);
    free(n);
    free(v);
}

wchar16 *Bpp_GetEnvW(const wchar16 *name)
{
    char *n = to_utf8(name);
    const char *value = getenv(n);

    free(n);
    return value ? to_utf16(value) : NULL;
}
