/*
 * Stand-in for the Ply3D native engine (libPly3DNative), not the engine itself.
 *
 * It implements the ply3d_* C ABI that Ply3D.Core.Session calls, with just enough of a model for
 * the program to run: each session holds a list of box bodies. Tools: add_box, list_bodies and
 * list_tools; ply3d_body_mesh gives a box's 12 triangles.
 *
 * Build: cc -shared -fPIC -o libPly3DNative.so ply3d_native.c
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    char id[32];
    char name[32];
    int visible;
    double size[3];
} body;

typedef struct
{
    body *bodies;
    int count;
    int next;
} session;

typedef struct
{
    char *text;
    size_t length;
    size_t capacity;
} buffer;

static const char *dimensions[3] = {"width", "height", "depth"};

static void append(buffer *b, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (b->length + n + 1 > b->capacity)
    {
        b->capacity = (b->length + n + 1) * 2;
        b->text = realloc(b->text, b->capacity);
    }
    va_start(args, format);
    vsnprintf(b->text + b->length, n + 1, format, args);
    va_end(args);
    b->length += n;
}

/* Appends text as a JSON string, quotes included. */
static void append_string(buffer *b, const char *text)
{
    append(b, "\"");
    for (const unsigned char *c = (const unsigned char *)text; *c; c++)
    {
        if (*c == '"' || *c == '\\')
            append(b, "\\%c", *c);
        else if (*c < 0x20)
            append(b, "\\u%04x", *c);
        else
            append(b, "%c", *c);
    }
    append(b, "\"");
}

static char *error(const char *message, const char *detail)
{
    buffer b = {0};
    char text[256];
    snprintf(text, sizeof text, message, detail);
    append(&b, "{\"ok\":false,\"error\":");
    append_string(&b, text);
    append(&b, "}");
    return b.text;
}

/* Finds "key": in a flat JSON object and reads the number after it; 0 when absent. */
static double number(const char *json, const char *key)
{
    char quoted[64];
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    const char *at = strstr(json, quoted);
    if (!at)
        return 0;
    at += strlen(quoted);
    while (*at == ' ' || *at == '\t' || *at == '\r' || *at == '\n')
        at++;
    return *at == ':' ? strtod(at + 1, NULL) : 0;
}

static void append_body(buffer *b, const body *x)
{
    append(b, "{\"id\":");
    append_string(b, x->id);
    append(b, ",\"name\":");
    append_string(b, x->name);
    append(b, ",\"visible\":%s,\"size\":[%.15g,%.15g,%.15g],\"volume\":%.15g}",
           x->visible ? "true" : "false", x->size[0], x->size[1], x->size[2],
           x->size[0] * x->size[1] * x->size[2]);
}

void *ply3d_session_new(void)
{
    return calloc(1, sizeof(session));
}

void ply3d_session_free(void *handle)
{
    session *s = handle;
    if (s)
        free(s->bodies);
    free(s);
}

void ply3d_string_free(char *s)
{
    free(s);
}

char *ply3d_call(void *handle, const char *tool, const char *args)
{
    session *s = handle;
    if (!s)
        return error("no session", "");
    buffer b = {0};
    if (strcmp(tool, "add_box") == 0)
    {
        body x = {.visible = 1};
        for (int i = 0; i < 3; i++)
        {
            x.size[i] = number(args ? args : "", dimensions[i]);
            if (!(x.size[i] > 0))
                return error("%s must be a number above 0", dimensions[i]);
        }
        s->next++;
        snprintf(x.id, sizeof x.id, "body%d", s->next);
        snprintf(x.name, sizeof x.name, "Box %d", s->next);
        s->bodies = realloc(s->bodies, sizeof(body) * (s->count + 1));
        s->bodies[s->count++] = x;
        append(&b, "{\"ok\":true,\"result\":");
        append_body(&b, &x);
        append(&b, "}");
    }
    else if (strcmp(tool, "list_bodies") == 0)
    {
        append(&b, "{\"ok\":true,\"result\":[");
        for (int i = 0; i < s->count; i++)
        {
            if (i > 0)
                append(&b, ",");
            append_body(&b, &s->bodies[i]);
        }
        append(&b, "]}");
    }
    else if (strcmp(tool, "list_tools") == 0)
    {
        append(&b, "{\"ok\":true,\"result\":[{\"name\":\"add_box\",\"description\":\"Adds a box body "
                   "of the given size.\",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        for (int i = 0; i < 3; i++)
            append(&b, "%s\"%s\":{\"type\":\"number\",\"exclusiveMinimum\":0}", i ? "," : "", dimensions[i]);
        append(&b, "},\"required\":[\"width\",\"height\",\"depth\"]}},{\"name\":\"list_bodies\","
                   "\"description\":\"Lists the bodies of the model.\",\"inputSchema\":{\"type\":"
                   "\"object\",\"properties\":{}}}]}");
    }
    else
    {
        return error("unknown tool: %s", tool);
    }
    return b.text;
}

int ply3d_body_mesh(void *handle, const char *body_id, float *output, int capacity)
{
    /* Corners are numbered by bits: x is bit 0, y bit 1, z bit 2; each face is wound outward. */
    static const int faces[6][4] = {
        {0, 4, 6, 2}, {1, 3, 7, 5}, {0, 1, 5, 4}, {2, 6, 7, 3}, {0, 2, 3, 1}, {4, 5, 7, 6}};
    static const int triangles[6] = {0, 1, 2, 0, 2, 3};
    session *s = handle;
    if (!s || !body_id)
        return -1;
    for (int i = 0; i < s->count; i++)
    {
        const body *x = &s->bodies[i];
        if (strcmp(x->id, body_id) != 0)
            continue;
        if (output && capacity >= 108)
        {
            for (int f = 0, k = 0; f < 6; f++)
                for (int t = 0; t < 6; t++)
                    for (int axis = 0; axis < 3; axis++)
                        output[k++] = (faces[f][triangles[t]] >> axis & 1) ? (float)x->size[axis] : 0;
        }
        return 108;
    }
    return -1;
}
