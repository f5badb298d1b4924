/*
 * Stand-in for the ValnoTecNative library: reads a plain text model file, not real .skp files.
 *
 * The SkpLib wrappers (src/Brimeto/Vce/Data/Skp/SkpLib) import the SU* entry points below. Here
 * they work over an in-memory model that SUModelCreateFromFile reads from a small text file; real
 * .skp files need the vendor library. Only the reading side the viewer uses is present: model,
 * entities, faces (triangulated by the mesh helper), groups, component definitions and instances,
 * layers, materials, textures, image reps, scenes, cameras, axes and strings.
 *
 * Build (from the repository root):
 *   gcc -shared -fPIC -O2 -o <out>/libValnoTecNative.so stubs/ValnoTecNative/ValnoTecNative.c -lm
 *
 * Model file: one statement per line, words separated by blanks, "double quotes" around a word
 * with blanks, '#' starts a comment. Lengths are in inches (the library's unit), Z is up.
 * Layers, textures and materials must be declared before they are used; definitions may come later.
 *
 *   units inches|feet|mm|cm|m                 display unit reported by SUModelGetUnits
 *   axes X Y Z                                origin of the model axes
 *   camera eye X Y Z target X Y Z up X Y Z [fov DEG] [ortho HEIGHT]        default camera
 *   layer NAME [hidden]                       "Layer0" always exists and comes first
 *   texture NAME                              the texture file NAME (PNG, or PPM P6) held in the
 *     BASE64                                  model, as base64 lines (as `base64 FILE` writes them)
 *   end
 *   material NAME [color R G B [A]] [opacity 0..1] [texture NAME [colorize]]
 *   scene NAME [camera keys as above] [nocamera] [noanimation] [hide LAYER]...
 *                                             activating it shows every layer but the hidden ones
 *   face [material M] [back M] [layer L] [hidden]
 *     v X Y Z [S T]                           outer loop, counter-clockwise seen from the front;
 *     hole                                    each "hole" starts an inner loop
 *   end
 *   group [name N] [material M] [layer L] [hidden]      ... faces, groups, instances ... end
 *   definition NAME [description TEXT]                  ... faces, groups, instances ... end
 *   instance DEFINITION [name N] [material M] [layer L] [hidden]   end
 *     inside group/instance:  translate X Y Z | rotate DEG (about Z) | scale SX SY SZ
 *                             (the transform is translate * rotate * scale)
 *
 * Entity ids count from 1 in file order; persistent ids are 1000 + id. Matrices are 16 doubles,
 * column-major (translation in [12..14]). Texture s,t come from the "v" lines (0 when absent),
 * with s_scale = 1/width and t_scale = 1/height. Image reps are filled from PPM textures only.
 *
 * Result codes (0 = success, as SkpResult.ERROR_NONE):
 */
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum {
    R_OK = 0,
    R_NULL_INPUT = 1,    /* a handle or input pointer is NULL */
    R_INVALID_INPUT = 2, /* a handle of the wrong kind */
    R_NULL_OUTPUT = 3,   /* an output pointer is NULL */
    R_NO_DATA = 4,       /* nothing to return (no texture, no image data, empty box, ...) */
    R_FILE = 5,          /* a file can't be read or written */
    R_PARSE = 6,         /* the model file has an error (printed on stderr) */
    R_SIZE = 7,          /* an output buffer is too small */
};

#define EXPORT __attribute__((visibility("default")))

/* entity kinds; the values 1..12 are the managed RefType */
enum {
    K_NONE = 0, K_ATTRDICT = 1, K_COMPDEF = 2, K_INSTANCE = 3, K_CURVE = 4, K_EDGE = 5, K_FACE = 6,
    K_GROUP = 7, K_LAYER = 8, K_MATERIAL = 9, K_SCENE = 10, K_TEXTURE = 11, K_GUIDEPOINT = 12,
    K_MODEL = 100, K_ENTITIES, K_CAMERA, K_AXES, K_STRING, K_IMAGEREP, K_MESH
};

/* material types, as the managed MaterialType */
enum { MAT_COLORED = 0, MAT_TEXTURED = 1, MAT_COLORIZED_TEXTURE = 2 };

typedef struct { double x, y, z; } Pt;
typedef struct { int kind; int id; int64_t pid; } Head;

typedef struct Layer { Head h; char *name; bool visible; } Layer;
typedef struct Texture { Head h; char *file_name; uint8_t *data; long size; uint32_t width, height; bool alpha; } Texture;
typedef struct Material {
    Head h; char *name; uint8_t rgba[4]; int type; bool use_opacity; double opacity; Texture *tex;
} Material;
typedef struct { Layer *layer; bool hidden; Material *material; } Elem;
typedef struct { Head h; Elem e; } Drawing; /* the common start of every drawing element */
typedef struct Camera { Head h; Pt eye, target, up; double fov, height; bool persp; } Camera;
typedef struct Axes { Head h; Elem e; Pt origin, x, y, z; } Axes;

typedef struct Face {
    Head h; Elem e; Material *back;
    int n; Pt *pts; double *st; int nloops; int *loop_start; /* loop i is pts[loop_start[i]..] */
    Pt normal; int ntri; int *tri;
} Face;

struct CompDef; struct Group; struct Instance;
typedef struct Entities {
    Head h;
    Face **faces; int nfaces;
    struct Group **groups; int ngroups;
    struct Instance **insts; int ninsts;
} Entities;
typedef struct CompDef { Head h; Elem e; char *name; char *desc; Entities ents; } CompDef;
typedef struct Group { Head h; Elem e; char *name; double m[16]; CompDef *def; } Group;
typedef struct Instance { Head h; Elem e; char *name; double m[16]; CompDef *def; char *def_name; int line; } Instance;
typedef struct Scene {
    Head h; struct Model *model; char *name; Camera cam; bool own_camera, use_camera, anim;
    Layer **hide; int nhide;
} Scene;

typedef struct Model {
    Head h; int units; Entities root; Camera cam; Axes axes; Scene *active;
    Layer **layers; int nlayers;
    Material **mats; int nmats;
    Texture **texs; int ntexs;
    CompDef **defs; int ndefs;    /* component definitions */
    CompDef **gdefs; int ngdefs;  /* group definitions */
    Scene **scenes; int nscenes;
    Instance **allinsts; int nallinsts;
    void **mem; int nmem;         /* everything the model owns */
    int next_id;
} Model;

typedef struct SUString { Head h; uint16_t *u; uint32_t n; } SUString;
typedef struct ImageRep { Head h; uint32_t width, height, bpp, pad; uint8_t *data; } ImageRep;
typedef struct MeshHelper {
    Head h; uint32_t nv, nt; double *v, *stq, *nrm; uint32_t *idx;
} MeshHelper;

/* ---------- model memory ---------- */

static void *mnew(Model *m, size_t size)
{
    void *p = calloc(1, size ? size : 1);
    if (m->nmem % 64 == 0) m->mem = realloc(m->mem, (m->nmem + 64) * sizeof(void *));
    m->mem[m->nmem++] = p;
    return p;
}

static char *mstr(Model *m, const char *s)
{
    char *p = mnew(m, strlen(s) + 1);
    strcpy(p, s);
    return p;
}

/* appends to a model-owned pointer array; the old block stays in the arena */
static void push(Model *m, void ***arr, int *n, void *item)
{
    void **a = mnew(m, (*n + 1) * sizeof(void *));
    if (*n) memcpy(a, *arr, *n * sizeof(void *));
    a[(*n)++] = item;
    *arr = a;
}
#define PUSH(m, arr, n, item) push(m, (void ***)&(arr), &(n), item)

static void init_head(Model *m, Head *h, int kind)
{
    h->kind = kind;
    h->id = ++m->next_id;
    h->pid = 1000 + h->id;
}

static void free_model(Model *m)
{
    for (int i = 0; i < m->nmem; i++) free(m->mem[i]);
    free(m->mem);
    free(m);
}

/* ---------- small maths ---------- */

static Pt sub(Pt a, Pt b) { return (Pt){ a.x - b.x, a.y - b.y, a.z - b.z }; }
static Pt cross(Pt a, Pt b) { return (Pt){ a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x }; }
static double dot(Pt a, Pt b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
static double len(Pt a) { return sqrt(dot(a, a)); }

static void identity(double *m)
{
    memset(m, 0, 16 * sizeof(double));
    m[0] = m[5] = m[10] = m[15] = 1;
}

/* column-major: element (row r, column c) is m[c*4+r] */
static Pt xform(const double *m, Pt p)
{
    return (Pt){ m[0] * p.x + m[4] * p.y + m[8] * p.z + m[12],
                 m[1] * p.x + m[5] * p.y + m[9] * p.z + m[13],
                 m[2] * p.x + m[6] * p.y + m[10] * p.z + m[14] };
}

/* ---------- face triangulation ---------- */

typedef struct { double x, y; } P2;

static double cross2(P2 o, P2 a, P2 b) { return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x); }
static bool same2(P2 a, P2 b) { return fabs(a.x - b.x) < 1e-9 && fabs(a.y - b.y) < 1e-9; }

static double area2(const P2 *q, const int *ix, int n)
{
    double a = 0;
    for (int i = 0; i < n; i++) {
        P2 p = q[ix[i]], r = q[ix[(i + 1) % n]];
        a += p.x * r.y - r.x * p.y;
    }
    return a / 2;
}

/* true when segments ab and cd cross at a point that is not a shared end */
static bool crosses(P2 a, P2 b, P2 c, P2 d)
{
    if (same2(a, c) || same2(a, d) || same2(b, c) || same2(b, d)) return false;
    double d1 = cross2(a, b, c), d2 = cross2(a, b, d), d3 = cross2(c, d, a), d4 = cross2(c, d, b);
    return ((d1 > 0) != (d2 > 0)) && ((d3 > 0) != (d4 > 0)) && d1 != 0 && d2 != 0 && d3 != 0 && d4 != 0;
}

static bool inside_tri(P2 p, P2 a, P2 b, P2 c)
{
    if (same2(p, a) || same2(p, b) || same2(p, c)) return false;
    return cross2(a, b, p) >= 0 && cross2(b, c, p) >= 0 && cross2(c, a, p) >= 0;
}

/* Builds f->normal and f->tri (counter-clockwise about the normal). Holes are joined to the outer
 * loop by a bridge to the nearest visible vertex, then the single polygon is ear-clipped. */
static bool triangulate(Model *m, Face *f)
{
    int n0 = f->nloops > 1 ? f->loop_start[1] : f->n;
    Pt nrm = { 0, 0, 0 };
    for (int i = 0; i < n0; i++) { /* Newell's method over the outer loop */
        Pt a = f->pts[i], b = f->pts[(i + 1) % n0];
        nrm.x += (a.y - b.y) * (a.z + b.z);
        nrm.y += (a.z - b.z) * (a.x + b.x);
        nrm.z += (a.x - b.x) * (a.y + b.y);
    }
    double l = len(nrm);
    if (n0 < 3 || l < 1e-12) return false;
    f->normal = (Pt){ nrm.x / l, nrm.y / l, nrm.z / l };
    Pt u = fabs(f->normal.x) < 0.9 ? (Pt){ 1, 0, 0 } : (Pt){ 0, 1, 0 };
    u = cross(u, f->normal);
    u = (Pt){ u.x / len(u), u.y / len(u), u.z / len(u) };
    Pt v = cross(f->normal, u);
    P2 *q = malloc(f->n * sizeof(P2));
    for (int i = 0; i < f->n; i++) q[i] = (P2){ dot(f->pts[i], u), dot(f->pts[i], v) };

    int cap = f->n + 2 * f->nloops + 2, np = n0;
    int *poly = malloc(cap * sizeof(int));
    for (int i = 0; i < n0; i++) poly[i] = i;
    for (int h = 1; h < f->nloops; h++) {
        int s = f->loop_start[h], e = h + 1 < f->nloops ? f->loop_start[h + 1] : f->n, hn = e - s;
        if (hn < 3) continue;
        int *hole = malloc(hn * sizeof(int));
        for (int i = 0; i < hn; i++) hole[i] = s + i;
        if (area2(q, hole, hn) > 0) /* holes run clockwise */
            for (int i = 0; i < hn / 2; i++) { int t = hole[i]; hole[i] = hole[hn - 1 - i]; hole[hn - 1 - i] = t; }
        int hm = 0;
        for (int i = 1; i < hn; i++) if (q[hole[i]].x > q[hole[hm]].x) hm = i;
        int best = -1; double bestd = 0;
        for (int i = 0; i < np; i++) {
            P2 a = q[hole[hm]], b = q[poly[i]];
            bool ok = true;
            for (int j = 0; j < np && ok; j++) ok = !crosses(a, b, q[poly[j]], q[poly[(j + 1) % np]]);
            for (int j = 0; j < hn && ok; j++) ok = !crosses(a, b, q[hole[j]], q[hole[(j + 1) % hn]]);
            double d = (a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y);
            if (ok && (best < 0 || d < bestd)) { best = i; bestd = d; }
        }
        if (best < 0) best = 0;
        int *np2 = malloc(cap * sizeof(int)), k = 0;
        for (int i = 0; i <= best; i++) np2[k++] = poly[i];
        for (int i = 0; i <= hn; i++) np2[k++] = hole[(hm + i) % hn];
        for (int i = best; i < np; i++) np2[k++] = poly[i];
        free(poly); free(hole);
        poly = np2; np = k;
    }

    f->tri = mnew(m, 3 * (size_t)(np > 2 ? np - 2 : 1) * sizeof(int));
    f->ntri = 0;
    while (np > 3) {
        int ear = -1;
        for (int i = 0; i < np && ear < 0; i++) {
            int a = poly[(i + np - 1) % np], b = poly[i], c = poly[(i + 1) % np];
            if (cross2(q[a], q[b], q[c]) <= 1e-12) continue;
            bool empty = true;
            for (int j = 0; j < np && empty; j++)
                empty = !inside_tri(q[poly[j]], q[a], q[b], q[c]);
            if (empty) ear = i;
        }
        if (ear < 0) ear = 0; /* degenerate rest: clip anyway */
        int *t = f->tri + 3 * f->ntri++;
        t[0] = poly[(ear + np - 1) % np]; t[1] = poly[ear]; t[2] = poly[(ear + 1) % np];
        memmove(poly + ear, poly + ear + 1, (np - ear - 1) * sizeof(int));
        np--;
    }
    int *t = f->tri + 3 * f->ntri++;
    t[0] = poly[0]; t[1] = poly[1]; t[2] = poly[2];
    free(poly); free(q);
    return true;
}

/* ---------- texture files ---------- */

/* decodes base64 text in place; returns the byte count or -1 */
static long base64_decode(char *s, long n)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    uint32_t acc = 0;
    long k = 0;
    int bits = 0;
    for (long i = 0; i < n && s[i] != '='; i++) {
        const char *p = strchr(digits, s[i]);
        if (!p) return -1;
        acc = acc << 6 | (uint32_t)(p - digits);
        if ((bits += 6) >= 8) s[k++] = (char)(acc >> (bits -= 8));
    }
    return k;
}

/* reads a PPM (P6) header; returns the offset of the pixels or -1 */
static long ppm_header(const uint8_t *b, long size, uint32_t *w, uint32_t *h)
{
    if (size < 2 || b[0] != 'P' || b[1] != '6') return -1;
    long p = 2; unsigned v[3];
    for (int k = 0; k < 3; k++) {
        while (p < size && (b[p] == ' ' || b[p] == '\n' || b[p] == '\r' || b[p] == '\t' || b[p] == '#'))
            if (b[p] == '#') while (p < size && b[p] != '\n') p++; else p++;
        v[k] = 0;
        while (p < size && b[p] >= '0' && b[p] <= '9') v[k] = v[k] * 10 + (b[p++] - '0');
    }
    if (v[2] != 255 || p >= size) return -1;
    *w = v[0]; *h = v[1];
    return p + 1;
}

static bool texture_info(Texture *t)
{
    const uint8_t *b = t->data;
    if (t->size >= 26 && memcmp(b, "\x89PNG\r\n\x1a\n", 8) == 0) {
        t->width = (uint32_t)b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
        t->height = (uint32_t)b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
        t->alpha = b[25] == 4 || b[25] == 6;
        return true;
    }
    return ppm_header(b, t->size, &t->width, &t->height) >= 0;
}

/* ---------- model file reader ---------- */

typedef struct {
    Model *m; const char *file; int line; char *words[64]; int nw; bool failed;
} Reader;

static void fail(Reader *r, const char *msg, const char *what)
{
    if (!r->failed)
        fprintf(stderr, "ValnoTecNative: %s:%d: %s%s%s\n", r->file, r->line, msg, what ? " " : "", what ? what : "");
    r->failed = true;
}

static void split(Reader *r, char *s)
{
    r->nw = 0;
    while (*s && r->nw < 64) {
        while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
        if (!*s || *s == '#') break;
        if (*s == '"') {
            r->words[r->nw++] = ++s;
            while (*s && *s != '"') s++;
        } else {
            r->words[r->nw++] = s;
            while (*s && *s != ' ' && *s != '\t' && *s != '\r' && *s != '\n') s++;
        }
        if (*s) *s++ = 0;
    }
}

static double num(Reader *r, int i)
{
    char *end;
    if (i >= r->nw) { fail(r, "missing number after", r->words[i - 1]); return 0; }
    double d = strtod(r->words[i], &end);
    if (*end) fail(r, "not a number:", r->words[i]);
    return d;
}

static const char *word(Reader *r, int i)
{
    if (i >= r->nw) { fail(r, "missing value after", r->words[i - 1]); return ""; }
    return r->words[i];
}

static Layer *find_layer(Reader *r, const char *name)
{
    for (int i = 0; i < r->m->nlayers; i++) if (!strcmp(r->m->layers[i]->name, name)) return r->m->layers[i];
    fail(r, "unknown layer", name);
    return NULL;
}

static Material *find_material(Reader *r, const char *name)
{
    for (int i = 0; i < r->m->nmats; i++) if (!strcmp(r->m->mats[i]->name, name)) return r->m->mats[i];
    fail(r, "unknown material", name);
    return NULL;
}

static Texture *find_texture(Reader *r, const char *name)
{
    for (int i = 0; i < r->m->ntexs; i++) if (!strcmp(r->m->texs[i]->file_name, name)) return r->m->texs[i];
    fail(r, "unknown texture", name);
    return NULL;
}

static Layer *new_layer(Model *m, const char *name, bool visible)
{
    Layer *l = mnew(m, sizeof(Layer));
    init_head(m, &l->h, K_LAYER);
    l->name = mstr(m, name);
    l->visible = visible;
    PUSH(m, m->layers, m->nlayers, l);
    return l;
}

/* camera words at position i; returns true if the word was one */
static bool camera_word(Reader *r, Camera *c, int *i)
{
    const char *w = r->words[*i];
    Pt *p = !strcmp(w, "eye") ? &c->eye : !strcmp(w, "target") ? &c->target : !strcmp(w, "up") ? &c->up : NULL;
    if (p) { *p = (Pt){ num(r, *i + 1), num(r, *i + 2), num(r, *i + 3) }; *i += 3; return true; }
    if (!strcmp(w, "fov")) { c->fov = num(r, ++*i); c->persp = true; return true; }
    if (!strcmp(w, "ortho")) { c->height = num(r, ++*i); c->persp = false; return true; }
    return false;
}

static void default_camera(Camera *c)
{
    c->h.kind = K_CAMERA;
    c->eye = (Pt){ -600, -600, 400 };
    c->target = (Pt){ 0, 0, 0 };
    c->up = (Pt){ 0, 0, 1 };
    c->fov = 35;
    c->height = 500;
    c->persp = true;
}

/* the element words shared by faces, groups and instances, from position i */
static void elem_words(Reader *r, Elem *e, Material **back, char **name, int i)
{
    for (; i < r->nw && !r->failed; i++) {
        const char *w = r->words[i];
        if (!strcmp(w, "material")) e->material = find_material(r, word(r, ++i));
        else if (back && !strcmp(w, "back")) *back = find_material(r, word(r, ++i));
        else if (!strcmp(w, "layer")) e->layer = find_layer(r, word(r, ++i));
        else if (!strcmp(w, "hidden")) e->hidden = true;
        else if (name && !strcmp(w, "name")) *name = mstr(r->m, word(r, ++i));
        else fail(r, "unknown word", w);
    }
}

/* what an open block collects */
typedef struct {
    int kind; /* K_MODEL (top level), K_COMPDEF, K_GROUP, K_INSTANCE, K_FACE, K_TEXTURE */
    Entities *ents; Face *face; Texture *tex; double *m; Pt t, s; double rot;
    Pt *pts; double *st; int n, cap;
    char *text; long len; /* a texture's base64 text */
} Block;

static void add_point(Block *b, Pt p, double s, double t)
{
    if (b->n == b->cap) {
        b->cap = b->cap ? b->cap * 2 : 16;
        b->pts = realloc(b->pts, b->cap * sizeof(Pt));
        b->st = realloc(b->st, b->cap * 2 * sizeof(double));
    }
    b->pts[b->n] = p;
    b->st[2 * b->n] = s;
    b->st[2 * b->n + 1] = t;
    b->n++;
}

static void close_block(Reader *r, Block *b)
{
    Model *m = r->m;
    if (b->kind == K_FACE) {
        Face *f = b->face;
        f->n = b->n;
        f->pts = mnew(m, b->n * sizeof(Pt));
        f->st = mnew(m, b->n * 2 * sizeof(double));
        memcpy(f->pts, b->pts, b->n * sizeof(Pt));
        memcpy(f->st, b->st, b->n * 2 * sizeof(double));
        if (!triangulate(m, f)) fail(r, "face needs 3 or more vertices not in a line", NULL);
    } else if (b->kind == K_GROUP || b->kind == K_INSTANCE) {
        double c = cos(b->rot * M_PI / 180), s = sin(b->rot * M_PI / 180);
        identity(b->m);
        b->m[0] = c * b->s.x; b->m[1] = s * b->s.x;
        b->m[4] = -s * b->s.y; b->m[5] = c * b->s.y;
        b->m[10] = b->s.z;
        b->m[12] = b->t.x; b->m[13] = b->t.y; b->m[14] = b->t.z;
    } else if (b->kind == K_TEXTURE) {
        Texture *t = b->tex;
        t->size = base64_decode(b->text, b->len);
        t->data = mnew(m, t->size > 0 ? t->size : 0);
        if (t->size > 0) memcpy(t->data, b->text, t->size);
        if (t->size < 0 || !texture_info(t)) fail(r, "can't read texture (base64 of a PNG or PPM P6)", t->file_name);
    }
    free(b->pts);
    free(b->st);
    free(b->text);
}

static void init_elem(Model *m, Head *h, Elem *e, int kind)
{
    init_head(m, h, kind);
    e->layer = m->layers[0];
}

static void read_line(Reader *r, Block *stack, int *depth)
{
    Model *m = r->m;
    Block *b = &stack[*depth];
    const char *k = r->words[0];

    if (b->kind == K_FACE) {
        if (!strcmp(k, "v")) {
            Pt p = { num(r, 1), num(r, 2), num(r, 3) };
            double s = r->nw > 4 ? num(r, 4) : 0, t = r->nw > 5 ? num(r, 5) : 0;
            add_point(b, p, s, t);
        } else if (!strcmp(k, "hole")) {
            Face *f = b->face;
            int *ls = mnew(m, (f->nloops + 1) * sizeof(int));
            memcpy(ls, f->loop_start, f->nloops * sizeof(int));
            ls[f->nloops++] = b->n;
            f->loop_start = ls;
        } else if (!strcmp(k, "end")) {
            close_block(r, b);
            (*depth)--;
        } else {
            fail(r, "expected v, hole or end, not", k);
        }
        return;
    }
    if (b->kind == K_TEXTURE && strcmp(k, "end")) {
        for (int i = 0; i < r->nw; i++) {
            long n = strlen(r->words[i]);
            b->text = realloc(b->text, b->len + n + 1);
            memcpy(b->text + b->len, r->words[i], n);
            b->len += n;
        }
        return;
    }
    if (b->kind == K_GROUP || b->kind == K_INSTANCE) {
        if (!strcmp(k, "translate")) { b->t = (Pt){ num(r, 1), num(r, 2), num(r, 3) }; return; }
        if (!strcmp(k, "rotate")) { b->rot = num(r, 1); return; }
        if (!strcmp(k, "scale")) { b->s = (Pt){ num(r, 1), num(r, 2), num(r, 3) }; return; }
    }
    if (!strcmp(k, "end")) {
        if (*depth == 0) { fail(r, "end without a block", NULL); return; }
        close_block(r, b);
        (*depth)--;
        return;
    }
    if (b->kind == K_INSTANCE) { fail(r, "an instance holds only translate, rotate, scale, not", k); return; }
    if (*depth >= 62) { fail(r, "blocks nested too deep", NULL); return; }
    Block *nb = &stack[*depth + 1];
    memset(nb, 0, sizeof(Block));
    nb->s = (Pt){ 1, 1, 1 };

    if (!strcmp(k, "face")) {
        Face *f = mnew(m, sizeof(Face));
        init_elem(m, &f->h, &f->e, K_FACE);
        f->nloops = 1;
        f->loop_start = mnew(m, sizeof(int));
        elem_words(r, &f->e, &f->back, NULL, 1);
        PUSH(m, b->ents->faces, b->ents->nfaces, f);
        nb->kind = K_FACE; nb->face = f;
        (*depth)++;
    } else if (!strcmp(k, "group")) {
        Group *g = mnew(m, sizeof(Group));
        init_elem(m, &g->h, &g->e, K_GROUP);
        elem_words(r, &g->e, NULL, &g->name, 1);
        g->def = mnew(m, sizeof(CompDef));
        init_elem(m, &g->def->h, &g->def->e, K_COMPDEF);
        g->def->ents.h.kind = K_ENTITIES;
        char name[32];
        snprintf(name, sizeof name, "Group#%d", g->def->h.id);
        g->def->name = mstr(m, name);
        g->def->desc = mstr(m, "");
        PUSH(m, m->gdefs, m->ngdefs, g->def);
        PUSH(m, b->ents->groups, b->ents->ngroups, g);
        nb->kind = K_GROUP; nb->ents = &g->def->ents; nb->m = g->m;
        (*depth)++;
    } else if (!strcmp(k, "instance")) {
        Instance *in = mnew(m, sizeof(Instance));
        init_elem(m, &in->h, &in->e, K_INSTANCE);
        in->def_name = mstr(m, word(r, 1));
        in->line = r->line;
        elem_words(r, &in->e, NULL, &in->name, 2);
        PUSH(m, b->ents->insts, b->ents->ninsts, in);
        PUSH(m, m->allinsts, m->nallinsts, in);
        nb->kind = K_INSTANCE; nb->m = in->m;
        (*depth)++;
    } else if (*depth > 0) {
        fail(r, "not allowed inside a block:", k);
    } else if (!strcmp(k, "definition")) {
        CompDef *d = mnew(m, sizeof(CompDef));
        init_elem(m, &d->h, &d->e, K_COMPDEF);
        d->ents.h.kind = K_ENTITIES;
        d->name = mstr(m, word(r, 1));
        d->desc = mstr(m, r->nw > 3 && !strcmp(r->words[2], "description") ? r->words[3] : "");
        PUSH(m, m->defs, m->ndefs, d);
        nb->kind = K_COMPDEF; nb->ents = &d->ents;
        (*depth)++;
    } else if (!strcmp(k, "texture")) {
        Texture *t = mnew(m, sizeof(Texture));
        init_head(m, &t->h, K_TEXTURE);
        t->file_name = mstr(m, word(r, 1));
        PUSH(m, m->texs, m->ntexs, t);
        nb->kind = K_TEXTURE; nb->tex = t;
        (*depth)++;
    } else if (!strcmp(k, "units")) {
        static const char *names[] = { "inches", "feet", "mm", "cm", "m" };
        const char *w = word(r, 1);
        m->units = -1;
        for (int i = 0; i < 5; i++) if (!strcmp(w, names[i])) m->units = i;
        if (m->units < 0) fail(r, "unknown units", w);
    } else if (!strcmp(k, "axes")) {
        m->axes.origin = (Pt){ num(r, 1), num(r, 2), num(r, 3) };
    } else if (!strcmp(k, "camera")) {
        for (int i = 1; i < r->nw; i++) if (!camera_word(r, &m->cam, &i)) fail(r, "unknown word", r->words[i]);
    } else if (!strcmp(k, "layer")) {
        const char *name = word(r, 1);
        bool hidden = r->nw > 2 && !strcmp(r->words[2], "hidden");
        if (!strcmp(name, "Layer0")) m->layers[0]->visible = !hidden;
        else new_layer(m, name, !hidden);
    } else if (!strcmp(k, "material")) {
        Material *mt = mnew(m, sizeof(Material));
        init_head(m, &mt->h, K_MATERIAL);
        mt->name = mstr(m, word(r, 1));
        mt->rgba[0] = mt->rgba[1] = mt->rgba[2] = 128;
        mt->rgba[3] = 255;
        mt->opacity = 1;
        for (int i = 2; i < r->nw && !r->failed; i++) {
            const char *w = r->words[i];
            if (!strcmp(w, "color")) {
                for (int c = 0; c < 3; c++) mt->rgba[c] = (uint8_t)num(r, ++i);
                if (i + 1 < r->nw && strtod(r->words[i + 1], NULL) > 0) mt->rgba[3] = (uint8_t)num(r, ++i);
            } else if (!strcmp(w, "opacity")) {
                mt->opacity = num(r, ++i);
                mt->use_opacity = true;
            } else if (!strcmp(w, "texture")) {
                mt->tex = find_texture(r, word(r, ++i));
                mt->type = MAT_TEXTURED;
            } else if (!strcmp(w, "colorize")) {
                mt->type = MAT_COLORIZED_TEXTURE;
            } else {
                fail(r, "unknown word", w);
            }
        }
        if (mt->type == MAT_COLORIZED_TEXTURE && !mt->tex) fail(r, "colorize needs a texture", NULL);
        PUSH(m, m->mats, m->nmats, mt);
    } else if (!strcmp(k, "scene")) {
        Scene *s = mnew(m, sizeof(Scene));
        init_head(m, &s->h, K_SCENE);
        s->model = m;
        s->name = mstr(m, word(r, 1));
        default_camera(&s->cam);
        s->use_camera = s->anim = true;
        for (int i = 2; i < r->nw && !r->failed; i++) {
            const char *w = r->words[i];
            if (camera_word(r, &s->cam, &i)) s->own_camera = true;
            else if (!strcmp(w, "nocamera")) s->use_camera = false;
            else if (!strcmp(w, "noanimation")) s->anim = false;
            else if (!strcmp(w, "hide")) { Layer *l = find_layer(r, word(r, ++i)); if (l) PUSH(m, s->hide, s->nhide, l); }
            else fail(r, "unknown word", w);
        }
        PUSH(m, m->scenes, m->nscenes, s);
    } else {
        fail(r, "unknown statement", k);
    }
}

static int read_model(Model *m, const char *path)
{
    FILE *fp = fopen(path, "r");
    if (!fp) return R_FILE;
    Reader r = { .m = m, .file = path };
    Block stack[64];
    int depth = 0;
    memset(stack, 0, sizeof stack);
    stack[0].kind = K_MODEL;
    stack[0].ents = &m->root;
    char line[4096];
    while (!r.failed && fgets(line, sizeof line, fp)) {
        r.line++;
        split(&r, line);
        if (r.nw) read_line(&r, stack, &depth);
    }
    fclose(fp);
    if (!r.failed && depth > 0) fail(&r, "missing end", NULL);
    for (int i = 0; i < m->nallinsts && !r.failed; i++) {
        Instance *in = m->allinsts[i];
        for (int d = 0; d < m->ndefs; d++) if (!strcmp(m->defs[d]->name, in->def_name)) in->def = m->defs[d];
        r.line = in->line;
        if (!in->def) fail(&r, "unknown definition", in->def_name);
    }
    for (int i = 0; i < m->nscenes; i++) if (!m->scenes[i]->own_camera) {
        Head h = m->scenes[i]->cam.h;
        m->scenes[i]->cam = m->cam;
        m->scenes[i]->cam.h = h;
    }
    while (depth > 0) { free(stack[depth].pts); free(stack[depth].st); free(stack[depth].text); depth--; }
    return r.failed ? R_PARSE : R_OK;
}

/* ---------- strings ---------- */

static int set_string(SUString *s, const char *utf8)
{
    if (!s || s->h.kind != K_STRING) return R_INVALID_INPUT;
    size_t n = strlen(utf8);
    uint16_t *u = malloc((n + 1) * sizeof(uint16_t));
    uint32_t k = 0;
    const uint8_t *p = (const uint8_t *)utf8;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; u[k++] = 0xD800 | (c >> 10); u[k++] = 0xDC00 | (c & 0x3FF); }
        else u[k++] = (uint16_t)c;
    }
    u[k] = 0;
    free(s->u);
    s->u = u;
    s->n = k;
    return R_OK;
}

EXPORT int SUStringCreate(SUString **out)
{
    if (!out) return R_NULL_OUTPUT;
    *out = calloc(1, sizeof(SUString));
    (*out)->h.kind = K_STRING;
    return set_string(*out, "");
}

EXPORT int SUStringRelease(SUString **s)
{
    if (!s || !*s) return R_NULL_INPUT;
    if ((*s)->h.kind != K_STRING) return R_INVALID_INPUT;
    free((*s)->u);
    free(*s);
    *s = NULL;
    return R_OK;
}

EXPORT int SUStringGetUTF16Length(SUString *s, uint32_t *length)
{
    if (!s) return R_NULL_INPUT;
    if (s->h.kind != K_STRING) return R_INVALID_INPUT;
    if (!length) return R_NULL_OUTPUT;
    *length = s->n;
    return R_OK;
}

EXPORT int SUStringGetUTF16(SUString *s, uint32_t out_length, uint16_t *out, uint32_t *count)
{
    if (!s) return R_NULL_INPUT;
    if (s->h.kind != K_STRING) return R_INVALID_INPUT;
    if (!out || !count || out_length == 0) return R_NULL_OUTPUT;
    uint32_t k = s->n < out_length - 1 ? s->n : out_length - 1;
    memcpy(out, s->u, k * sizeof(uint16_t));
    out[k] = 0;
    *count = k;
    return R_OK;
}

/* name getters: the caller passes a string object it created */
static int get_name(const void *obj, int kind, const char *name, SUString **out)
{
    if (!obj) return R_NULL_INPUT;
    if (((const Head *)obj)->kind != kind) return R_INVALID_INPUT;
    if (!out || !*out) return R_NULL_OUTPUT;
    return set_string(*out, name ? name : "");
}

/* ---------- handle checks and array getters ---------- */

#define CHECK(p, k) do { if (!(p)) return R_NULL_INPUT; if (((Head *)(p))->kind != (k)) return R_INVALID_INPUT; } while (0)
#define CHECK_OUT(o) do { if (!(o)) return R_NULL_OUTPUT; } while (0)

static int get_count(int n, uint32_t *count)
{
    CHECK_OUT(count);
    *count = (uint32_t)n;
    return R_OK;
}

static int get_array(void *const *items, int n, uint32_t len, void **out, uint32_t *count)
{
    CHECK_OUT(count);
    if (len && !out) return R_NULL_OUTPUT;
    uint32_t k = len < (uint32_t)n ? len : (uint32_t)n;
    for (uint32_t i = 0; i < k; i++) out[i] = items[i];
    *count = k;
    return R_OK;
}

static bool is_drawing(const void *p)
{
    int k = p ? ((const Head *)p)->kind : 0;
    return k == K_FACE || k == K_GROUP || k == K_INSTANCE || k == K_COMPDEF || k == K_AXES;
}

static bool is_entity(const void *p)
{
    int k = p ? ((const Head *)p)->kind : 0;
    return k >= K_ATTRDICT && k <= K_GUIDEPOINT;
}

/* ---------- model ---------- */

EXPORT int SUModelCreateFromFile(Model **out, const char *path)
{
    CHECK_OUT(out);
    *out = NULL;
    if (!path) return R_NULL_INPUT;
    Model *m = calloc(1, sizeof(Model));
    m->h.kind = K_MODEL;
    m->root.h.kind = K_ENTITIES;
    default_camera(&m->cam);
    init_head(m, &m->axes.h, K_AXES);
    m->axes.x = (Pt){ 1, 0, 0 };
    m->axes.y = (Pt){ 0, 1, 0 };
    m->axes.z = (Pt){ 0, 0, 1 };
    new_layer(m, "Layer0", true);
    m->axes.e.layer = m->layers[0];
    int res = read_model(m, path);
    if (res != R_OK) {
        free_model(m);
        return res;
    }
    *out = m;
    return R_OK;
}

EXPORT int SUModelRelease(Model **m)
{
    if (!m || !*m) return R_NULL_INPUT;
    CHECK(*m, K_MODEL);
    free_model(*m);
    *m = NULL;
    return R_OK;
}

EXPORT int SUModelGetUnits(Model *m, int *units) { CHECK(m, K_MODEL); CHECK_OUT(units); *units = m->units; return R_OK; }
EXPORT int SUModelGetEntities(Model *m, Entities **e) { CHECK(m, K_MODEL); CHECK_OUT(e); *e = &m->root; return R_OK; }
EXPORT int SUModelGetCamera(Model *m, Camera **c) { CHECK(m, K_MODEL); CHECK_OUT(c); *c = &m->cam; return R_OK; }
EXPORT int SUModelGetAxes(Model *m, Axes **a) { CHECK(m, K_MODEL); CHECK_OUT(a); *a = &m->axes; return R_OK; }
EXPORT int SUModelGetNumLayers(Model *m, uint32_t *n) { CHECK(m, K_MODEL); return get_count(m->nlayers, n); }
EXPORT int SUModelGetLayers(Model *m, uint32_t len, void **out, uint32_t *n) { CHECK(m, K_MODEL); return get_array((void **)m->layers, m->nlayers, len, out, n); }
EXPORT int SUModelGetNumMaterials(Model *m, uint32_t *n) { CHECK(m, K_MODEL); return get_count(m->nmats, n); }
EXPORT int SUModelGetMaterials(Model *m, uint32_t len, void **out, uint32_t *n) { CHECK(m, K_MODEL); return get_array((void **)m->mats, m->nmats, len, out, n); }
EXPORT int SUModelGetNumScenes(Model *m, uint32_t *n) { CHECK(m, K_MODEL); return get_count(m->nscenes, n); }
EXPORT int SUModelGetScenes(Model *m, uint32_t len, void **out, uint32_t *n) { CHECK(m, K_MODEL); return get_array((void **)m->scenes, m->nscenes, len, out, n); }
EXPORT int SUModelGetNumComponentDefinitions(Model *m, uint32_t *n) { CHECK(m, K_MODEL); return get_count(m->ndefs, n); }
EXPORT int SUModelGetComponentDefinitions(Model *m, uint32_t len, void **out, uint32_t *n) { CHECK(m, K_MODEL); return get_array((void **)m->defs, m->ndefs, len, out, n); }
EXPORT int SUModelGetNumGroupDefinitions(Model *m, uint32_t *n) { CHECK(m, K_MODEL); return get_count(m->ngdefs, n); }
EXPORT int SUModelGetGroupDefinitions(Model *m, uint32_t len, void **out, uint32_t *n) { CHECK(m, K_MODEL); return get_array((void **)m->gdefs, m->ngdefs, len, out, n); }

EXPORT int SUModelGetActiveScene(Model *m, Scene **s)
{
    CHECK(m, K_MODEL);
    CHECK_OUT(s);
    if (!m->active) return R_NO_DATA;
    *s = m->active;
    return R_OK;
}

/* ---------- entities ---------- */

EXPORT int SUEntitiesGetNumFaces(Entities *e, uint32_t *n) { CHECK(e, K_ENTITIES); return get_count(e->nfaces, n); }
EXPORT int SUEntitiesGetFaces(Entities *e, uint32_t len, void **out, uint32_t *n) { CHECK(e, K_ENTITIES); return get_array((void **)e->faces, e->nfaces, len, out, n); }
EXPORT int SUEntitiesGetNumGroups(Entities *e, uint32_t *n) { CHECK(e, K_ENTITIES); return get_count(e->ngroups, n); }
EXPORT int SUEntitiesGetGroups(Entities *e, uint32_t len, void **out, uint32_t *n) { CHECK(e, K_ENTITIES); return get_array((void **)e->groups, e->ngroups, len, out, n); }
EXPORT int SUEntitiesGetNumInstances(Entities *e, uint32_t *n) { CHECK(e, K_ENTITIES); return get_count(e->ninsts, n); }
EXPORT int SUEntitiesGetInstances(Entities *e, uint32_t len, void **out, uint32_t *n) { CHECK(e, K_ENTITIES); return get_array((void **)e->insts, e->ninsts, len, out, n); }

static void grow(Pt *lo, Pt *hi, Pt p, bool *any)
{
    if (!*any) { *lo = *hi = p; *any = true; return; }
    lo->x = fmin(lo->x, p.x); lo->y = fmin(lo->y, p.y); lo->z = fmin(lo->z, p.z);
    hi->x = fmax(hi->x, p.x); hi->y = fmax(hi->y, p.y); hi->z = fmax(hi->z, p.z);
}

static void bounds(const Entities *e, Pt *lo, Pt *hi, bool *any)
{
    for (int i = 0; i < e->nfaces; i++)
        for (int j = 0; j < e->faces[i]->n; j++) grow(lo, hi, e->faces[i]->pts[j], any);
    for (int i = 0; i < e->ngroups + e->ninsts; i++) {
        const double *m = i < e->ngroups ? e->groups[i]->m : e->insts[i - e->ngroups]->m;
        const CompDef *d = i < e->ngroups ? e->groups[i]->def : e->insts[i - e->ngroups]->def;
        Pt a, b;
        bool some = false;
        bounds(&d->ents, &a, &b, &some);
        for (int c = 0; some && c < 8; c++)
            grow(lo, hi, xform(m, (Pt){ c & 1 ? b.x : a.x, c & 2 ? b.y : a.y, c & 4 ? b.z : a.z }), any);
    }
}

EXPORT int SUEntitiesGetBoundingBox(Entities *e, Pt box[2])
{
    CHECK(e, K_ENTITIES);
    CHECK_OUT(box);
    bool any = false;
    bounds(e, &box[0], &box[1], &any);
    return any ? R_OK : R_NO_DATA;
}

/* ---------- entity, drawing element ---------- */

EXPORT int SUEntityGetType(const Head *e) { return is_entity(e) ? e->kind : K_NONE; }

EXPORT int SUEntityGetID(const Head *e, int32_t *id)
{
    if (!e) return R_NULL_INPUT;
    if (!is_entity(e)) return R_INVALID_INPUT;
    CHECK_OUT(id);
    *id = e->id;
    return R_OK;
}

EXPORT int SUEntityGetPersistentID(const Head *e, int64_t *pid)
{
    if (!e) return R_NULL_INPUT;
    if (!is_entity(e)) return R_INVALID_INPUT;
    CHECK_OUT(pid);
    *pid = e->pid;
    return R_OK;
}

EXPORT void *SUDrawingElementToEntity(void *d) { return is_drawing(d) ? d : NULL; }

EXPORT int SUDrawingElementGetLayer(Drawing *d, Layer **l)
{
    if (!d) return R_NULL_INPUT;
    if (!is_drawing(d)) return R_INVALID_INPUT;
    CHECK_OUT(l);
    *l = d->e.layer;
    return R_OK;
}

EXPORT int SUDrawingElementGetHidden(Drawing *d, bool *hidden)
{
    if (!d) return R_NULL_INPUT;
    if (!is_drawing(d)) return R_INVALID_INPUT;
    CHECK_OUT(hidden);
    *hidden = d->e.hidden;
    return R_OK;
}

/* succeeds with NULL when the element has no material of its own */
EXPORT int SUDrawingElementGetMaterial(Drawing *d, Material **mat)
{
    if (!d) return R_NULL_INPUT;
    if (!is_drawing(d)) return R_INVALID_INPUT;
    CHECK_OUT(mat);
    *mat = d->e.material;
    return R_OK;
}

/* ---------- faces and mesh helper ---------- */

EXPORT void *SUFaceToDrawingElement(Face *f) { return f && f->h.kind == K_FACE ? f : NULL; }
EXPORT int SUFaceGetFrontMaterial(Face *f, Material **mat) { CHECK(f, K_FACE); CHECK_OUT(mat); *mat = f->e.material; return R_OK; }
EXPORT int SUFaceGetBackMaterial(Face *f, Material **mat) { CHECK(f, K_FACE); CHECK_OUT(mat); *mat = f->back; return R_OK; }
EXPORT int SUFaceGetNormal(Face *f, Pt *n) { CHECK(f, K_FACE); CHECK_OUT(n); *n = f->normal; return R_OK; }

EXPORT int SUFaceGetPlane(Face *f, double plane[4])
{
    CHECK(f, K_FACE);
    CHECK_OUT(plane);
    plane[0] = f->normal.x; plane[1] = f->normal.y; plane[2] = f->normal.z;
    plane[3] = -dot(f->normal, f->pts[0]);
    return R_OK;
}

EXPORT int SUFaceGetArea(Face *f, double *area)
{
    CHECK(f, K_FACE);
    CHECK_OUT(area);
    *area = 0;
    for (int i = 0; i < f->ntri; i++) {
        int *t = f->tri + 3 * i;
        *area += len(cross(sub(f->pts[t[1]], f->pts[t[0]]), sub(f->pts[t[2]], f->pts[t[0]]))) / 2;
    }
    return R_OK;
}

EXPORT int SUMeshHelperCreate(MeshHelper **out, Face *f)
{
    CHECK_OUT(out);
    CHECK(f, K_FACE);
    MeshHelper *h = calloc(1, sizeof(MeshHelper));
    h->h.kind = K_MESH;
    h->nv = f->n;
    h->nt = f->ntri;
    h->v = malloc(3 * h->nv * sizeof(double));
    h->stq = malloc(3 * h->nv * sizeof(double));
    h->nrm = malloc(3 * h->nv * sizeof(double));
    h->idx = malloc(3 * h->nt * sizeof(uint32_t));
    for (uint32_t i = 0; i < h->nv; i++) {
        Pt p = f->pts[i];
        memcpy(h->v + 3 * i, (double[]){ p.x, p.y, p.z }, 3 * sizeof(double));
        memcpy(h->stq + 3 * i, (double[]){ f->st[2 * i], f->st[2 * i + 1], 1 }, 3 * sizeof(double));
        memcpy(h->nrm + 3 * i, (double[]){ f->normal.x, f->normal.y, f->normal.z }, 3 * sizeof(double));
    }
    for (uint32_t i = 0; i < 3 * h->nt; i++) h->idx[i] = (uint32_t)f->tri[i];
    *out = h;
    return R_OK;
}

EXPORT int SUMeshHelperRelease(MeshHelper **h)
{
    if (!h || !*h) return R_NULL_INPUT;
    CHECK(*h, K_MESH);
    free((*h)->v); free((*h)->stq); free((*h)->nrm); free((*h)->idx);
    free(*h);
    *h = NULL;
    return R_OK;
}

EXPORT int SUMeshHelperGetNumTriangles(MeshHelper *h, uint32_t *n) { CHECK(h, K_MESH); return get_count(h->nt, n); }
EXPORT int SUMeshHelperGetNumVertices(MeshHelper *h, uint32_t *n) { CHECK(h, K_MESH); return get_count(h->nv, n); }

EXPORT int SUMeshHelperGetVertexIndices(MeshHelper *h, uint32_t len, uint32_t *out, uint32_t *count)
{
    CHECK(h, K_MESH);
    CHECK_OUT(count);
    uint32_t k = len < 3 * h->nt ? len : 3 * h->nt;
    if (k && !out) return R_NULL_OUTPUT;
    memcpy(out, h->idx, k * sizeof(uint32_t));
    *count = k;
    return R_OK;
}

/* len and count are in points of three doubles */
static int get_points(MeshHelper *h, const double *src, uint32_t len, double *out, uint32_t *count)
{
    CHECK(h, K_MESH);
    CHECK_OUT(count);
    uint32_t k = len < h->nv ? len : h->nv;
    if (k && !out) return R_NULL_OUTPUT;
    memcpy(out, src, 3 * k * sizeof(double));
    *count = k;
    return R_OK;
}

EXPORT int SUMeshHelperGetVertices(MeshHelper *h, uint32_t len, double *out, uint32_t *n) { return get_points(h, h ? h->v : NULL, len, out, n); }
EXPORT int SUMeshHelperGetFrontSTQCoords(MeshHelper *h, uint32_t len, double *out, uint32_t *n) { return get_points(h, h ? h->stq : NULL, len, out, n); }
EXPORT int SUMeshHelperGetBackSTQCoords(MeshHelper *h, uint32_t len, double *out, uint32_t *n) { return get_points(h, h ? h->stq : NULL, len, out, n); }
EXPORT int SUMeshHelperGetNormals(MeshHelper *h, uint32_t len, double *out, uint32_t *n) { return get_points(h, h ? h->nrm : NULL, len, out, n); }

/* ---------- groups, definitions, instances ---------- */

EXPORT void *SUGroupToDrawingElement(Group *g) { return g && g->h.kind == K_GROUP ? g : NULL; }
EXPORT int SUGroupGetName(Group *g, SUString **name) { return get_name(g, K_GROUP, g ? g->name : NULL, name); }
EXPORT int SUGroupGetTransform(Group *g, double m[16]) { CHECK(g, K_GROUP); CHECK_OUT(m); memcpy(m, g->m, sizeof g->m); return R_OK; }
EXPORT int SUGroupGetEntities(Group *g, Entities **e) { CHECK(g, K_GROUP); CHECK_OUT(e); *e = &g->def->ents; return R_OK; }
EXPORT int SUGroupGetDefinition(Group *g, CompDef **d) { CHECK(g, K_GROUP); CHECK_OUT(d); *d = g->def; return R_OK; }

EXPORT void *SUComponentDefinitionToDrawingElement(CompDef *d) { return d && d->h.kind == K_COMPDEF ? d : NULL; }
EXPORT int SUComponentDefinitionGetName(CompDef *d, SUString **name) { return get_name(d, K_COMPDEF, d ? d->name : NULL, name); }
EXPORT int SUComponentDefinitionGetDescription(CompDef *d, SUString **s) { return get_name(d, K_COMPDEF, d ? d->desc : NULL, s); }
EXPORT int SUComponentDefinitionGetEntities(CompDef *d, Entities **e) { CHECK(d, K_COMPDEF); CHECK_OUT(e); *e = &d->ents; return R_OK; }

EXPORT void *SUComponentInstanceToDrawingElement(Instance *in) { return in && in->h.kind == K_INSTANCE ? in : NULL; }
EXPORT int SUComponentInstanceGetName(Instance *in, SUString **name) { return get_name(in, K_INSTANCE, in ? in->name : NULL, name); }
EXPORT int SUComponentInstanceGetTransform(Instance *in, double m[16]) { CHECK(in, K_INSTANCE); CHECK_OUT(m); memcpy(m, in->m, sizeof in->m); return R_OK; }
EXPORT int SUComponentInstanceGetDefinition(Instance *in, CompDef **d) { CHECK(in, K_INSTANCE); CHECK_OUT(d); *d = in->def; return R_OK; }

/* ---------- layers, materials, textures ---------- */

EXPORT void *SULayerToEntity(Layer *l) { return l && l->h.kind == K_LAYER ? l : NULL; }
EXPORT int SULayerGetName(Layer *l, SUString **name) { return get_name(l, K_LAYER, l ? l->name : NULL, name); }
EXPORT int SULayerGetVisibility(Layer *l, bool *v) { CHECK(l, K_LAYER); CHECK_OUT(v); *v = l->visible; return R_OK; }
EXPORT int SULayerSetVisibility(Layer *l, int v) { CHECK(l, K_LAYER); l->visible = v != 0; return R_OK; }

EXPORT void *SUMaterialToEntity(Material *mt) { return mt && mt->h.kind == K_MATERIAL ? mt : NULL; }
EXPORT int SUMaterialGetName(Material *mt, SUString **name) { return get_name(mt, K_MATERIAL, mt ? mt->name : NULL, name); }
EXPORT int SUMaterialGetColor(Material *mt, uint8_t rgba[4]) { CHECK(mt, K_MATERIAL); CHECK_OUT(rgba); memcpy(rgba, mt->rgba, 4); return R_OK; }
EXPORT int SUMaterialGetType(Material *mt, int *type) { CHECK(mt, K_MATERIAL); CHECK_OUT(type); *type = mt->type; return R_OK; }
EXPORT int SUMaterialGetUseOpacity(Material *mt, bool *use) { CHECK(mt, K_MATERIAL); CHECK_OUT(use); *use = mt->use_opacity; return R_OK; }
EXPORT int SUMaterialGetOpacity(Material *mt, double *o) { CHECK(mt, K_MATERIAL); CHECK_OUT(o); *o = mt->opacity; return R_OK; }

EXPORT int SUMaterialGetTexture(Material *mt, Texture **t)
{
    CHECK(mt, K_MATERIAL);
    CHECK_OUT(t);
    if (!mt->tex) return R_NO_DATA;
    *t = mt->tex;
    return R_OK;
}

EXPORT void *SUTextureToEntity(Texture *t) { return t && t->h.kind == K_TEXTURE ? t : NULL; }
EXPORT int SUTextureGetFileName(Texture *t, SUString **name) { return get_name(t, K_TEXTURE, t ? t->file_name : NULL, name); }
EXPORT int SUTextureGetUseAlphaChannel(Texture *t, bool *a) { CHECK(t, K_TEXTURE); CHECK_OUT(a); *a = t->alpha; return R_OK; }

EXPORT int SUTextureGetDimensions(Texture *t, uint32_t *w, uint32_t *h, double *s_scale, double *t_scale)
{
    CHECK(t, K_TEXTURE);
    if (!w || !h || !s_scale || !t_scale) return R_NULL_OUTPUT;
    *w = t->width;
    *h = t->height;
    *s_scale = t->width ? 1.0 / t->width : 1;
    *t_scale = t->height ? 1.0 / t->height : 1;
    return R_OK;
}

EXPORT int SUTextureWriteToFile(Texture *t, const char *path)
{
    CHECK(t, K_TEXTURE);
    if (!path) return R_NULL_INPUT;
    FILE *fp = fopen(path, "wb");
    bool ok = fp && fwrite(t->data, 1, t->size, fp) == (size_t)t->size;
    if (fp && fclose(fp) != 0) ok = false;
    return ok ? R_OK : R_FILE;
}

/* ---------- image reps ---------- */

EXPORT int SUImageRepCreate(ImageRep **out)
{
    CHECK_OUT(out);
    *out = calloc(1, sizeof(ImageRep));
    (*out)->h.kind = K_IMAGEREP;
    return R_OK;
}

EXPORT int SUImageRepRelease(ImageRep **r)
{
    if (!r || !*r) return R_NULL_INPUT;
    CHECK(*r, K_IMAGEREP);
    free((*r)->data);
    free(*r);
    *r = NULL;
    return R_OK;
}

/* fills the caller's image rep from a PPM texture (24 bits per pixel, no row padding) */
EXPORT int SUTextureGetImageRep(Texture *t, ImageRep **rep)
{
    CHECK(t, K_TEXTURE);
    if (!rep || !*rep) return R_NULL_OUTPUT;
    CHECK(*rep, K_IMAGEREP);
    const uint8_t *b = t->data;
    uint32_t w, h;
    long off = ppm_header(b, t->size, &w, &h);
    if (off < 0 || off + 3L * w * h > t->size) return R_NO_DATA;
    ImageRep *r = *rep;
    free(r->data);
    r->data = malloc(3 * (size_t)w * h);
    memcpy(r->data, b + off, 3 * (size_t)w * h);
    r->width = w; r->height = h; r->bpp = 24; r->pad = 0;
    return R_OK;
}

EXPORT int SUImageRepGetPixelDimensions(ImageRep *r, uint32_t *w, uint32_t *h)
{
    CHECK(r, K_IMAGEREP);
    if (!w || !h) return R_NULL_OUTPUT;
    *w = r->width;
    *h = r->height;
    return R_OK;
}

EXPORT int SUImageRepGetRowPadding(ImageRep *r, uint32_t *pad) { CHECK(r, K_IMAGEREP); CHECK_OUT(pad); *pad = r->pad; return R_OK; }

EXPORT int SUImageRepGetDataSize(ImageRep *r, uint32_t *size, uint32_t *bpp)
{
    CHECK(r, K_IMAGEREP);
    if (!size || !bpp) return R_NULL_OUTPUT;
    if (!r->data) return R_NO_DATA;
    *size = (r->width * r->bpp / 8 + r->pad) * r->height;
    *bpp = r->bpp;
    return R_OK;
}

EXPORT int SUImageRepGetData(ImageRep *r, uint32_t size, uint8_t *out)
{
    CHECK(r, K_IMAGEREP);
    CHECK_OUT(out);
    if (!r->data) return R_NO_DATA;
    if (size < (r->width * r->bpp / 8 + r->pad) * r->height) return R_SIZE;
    memcpy(out, r->data, (r->width * r->bpp / 8 + r->pad) * r->height);
    return R_OK;
}

/* nearest-neighbour resize */
EXPORT int SUImageRepResize(ImageRep *r, uint32_t w, uint32_t h)
{
    CHECK(r, K_IMAGEREP);
    if (!r->data) return R_NO_DATA;
    if (!w || !h) return R_INVALID_INPUT;
    uint32_t px = r->bpp / 8, row = r->width * px + r->pad;
    uint8_t *d = malloc((size_t)w * h * px);
    for (uint32_t y = 0; y < h; y++)
        for (uint32_t x = 0; x < w; x++)
            memcpy(d + ((size_t)y * w + x) * px, r->data + (size_t)(y * r->height / h) * row + (x * r->width / w) * px, px);
    free(r->data);
    r->data = d; r->width = w; r->height = h; r->pad = 0;
    return R_OK;
}

typedef struct { int16_t red, green, blue, alpha; } ColorOrder;
EXPORT ColorOrder SUGetColorOrder(void) { return (ColorOrder){ 0, 1, 2, 3 }; }

/* ---------- scenes, cameras, axes ---------- */

EXPORT void *SUSceneToEntity(Scene *s) { return s && s->h.kind == K_SCENE ? s : NULL; }
EXPORT int SUSceneGetName(Scene *s, SUString **name) { return get_name(s, K_SCENE, s ? s->name : NULL, name); }
EXPORT int SUSceneGetCamera(Scene *s, Camera **c) { CHECK(s, K_SCENE); CHECK_OUT(c); *c = &s->cam; return R_OK; }
EXPORT int SUSceneGetUseCamera(Scene *s, bool *v) { CHECK(s, K_SCENE); CHECK_OUT(v); *v = s->use_camera; return R_OK; }
EXPORT int SUSceneGetIncludeInAnimation(Scene *s, bool *v) { CHECK(s, K_SCENE); CHECK_OUT(v); *v = s->anim; return R_OK; }
EXPORT int SUSceneGetUseHiddenLayers(Scene *s, bool *v) { CHECK(s, K_SCENE); CHECK_OUT(v); *v = true; return R_OK; }
EXPORT int SUSceneGetNumLayers(Scene *s, uint32_t *n) { CHECK(s, K_SCENE); return get_count(s->nhide, n); }
EXPORT int SUSceneGetLayers(Scene *s, uint32_t len, void **out, uint32_t *n) { CHECK(s, K_SCENE); return get_array((void **)s->hide, s->nhide, len, out, n); }

/* the scene's layer visibility (and camera, when it uses one) become the model's */
EXPORT int SUSceneActivate(Scene *s)
{
    CHECK(s, K_SCENE);
    Model *m = s->model;
    for (int i = 0; i < m->nlayers; i++) {
        Layer *l = m->layers[i];
        l->visible = true;
        for (int j = 0; j < s->nhide; j++) if (s->hide[j] == l) l->visible = false;
    }
    if (s->use_camera) {
        Head h = m->cam.h;
        m->cam = s->cam;
        m->cam.h = h;
    }
    m->active = s;
    return R_OK;
}

EXPORT int SUCameraGetOrientation(Camera *c, Pt *eye, Pt *target, Pt *up)
{
    CHECK(c, K_CAMERA);
    if (!eye || !target || !up) return R_NULL_OUTPUT;
    *eye = c->eye; *target = c->target; *up = c->up;
    return R_OK;
}

EXPORT int SUCameraGetPerspectiveFrustumFOV(Camera *c, double *fov) { CHECK(c, K_CAMERA); CHECK_OUT(fov); *fov = c->fov; return R_OK; }
EXPORT int SUCameraGetOrthographicFrustumHeight(Camera *c, double *h) { CHECK(c, K_CAMERA); CHECK_OUT(h); *h = c->height; return R_OK; }
EXPORT int SUCameraGetPerspective(Camera *c, bool *p) { CHECK(c, K_CAMERA); CHECK_OUT(p); *p = c->persp; return R_OK; }
/* the stand-in's cameras take their aspect ratio from the screen */
EXPORT int SUCameraGetAspectRatio(Camera *c, double *a) { CHECK(c, K_CAMERA); CHECK_OUT(a); return R_NO_DATA; }

EXPORT void *SUAxesToDrawingElement(Axes *a) { return a && a->h.kind == K_AXES ? a : NULL; }
EXPORT int SUAxesGetOrigin(Axes *a, Pt *p) { CHECK(a, K_AXES); CHECK_OUT(p); *p = a->origin; return R_OK; }
EXPORT int SUAxesGetXAxis(Axes *a, Pt *v) { CHECK(a, K_AXES); CHECK_OUT(v); *v = a->x; return R_OK; }
EXPORT int SUAxesGetYAxis(Axes *a, Pt *v) { CHECK(a, K_AXES); CHECK_OUT(v); *v = a->y; return R_OK; }
EXPORT int SUAxesGetZAxis(Axes *a, Pt *v) { CHECK(a, K_AXES); CHECK_OUT(v); *v = a->z; return R_OK; }

EXPORT int SUAxesGetTransform(Axes *a, double m[16])
{
    CHECK(a, K_AXES);
    CHECK_OUT(m);
    identity(m);
    memcpy(m, (double[]){ a->x.x, a->x.y, a->x.z, 0, a->y.x, a->y.y, a->y.z, 0, a->z.x, a->z.y, a->z.z, 0,
                          a->origin.x, a->origin.y, a->origin.z, 1 }, 16 * sizeof(double));
    return R_OK;
}

EXPORT int SUAxesGetPlane(Axes *a, double plane[4])
{
    CHECK(a, K_AXES);
    CHECK_OUT(plane);
    plane[0] = a->z.x; plane[1] = a->z.y; plane[2] = a->z.z;
    plane[3] = -dot(a->z, a->origin);
    return R_OK;
}
