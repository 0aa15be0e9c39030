/* Stand-in for the ACPI part of the kernel driver nhcDriver.sys: it answers the ACPI requests of
 * Interop.AcpiNative (ControlCodes.Request, function codes 0xAC0000xx, layouts in
 * src/Interop.AcpiNative.cs) from the ACPI namespace and firmware tables described in
 * stubs/machine/acpi.ini. Writes change the in-memory namespace, so later reads return them.
 * Methods of the namespace and the virtual methods the program loads (PackChunks) are AML; a
 * small AML interpreter evaluates the opcodes they use. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include "stub.h"

#define FN_DETECT     0xAC000001u
#define FN_LOOKUP     0xAC000002u
#define FN_BUFBYTE    0xAC000003u
#define FN_INTEGER    0xAC000004u
#define FN_FIELD      0xAC000005u
#define FN_TYPED      0xAC000006u
#define FN_READVM     0xAC000007u
#define FN_WRITEVM    0xAC000008u
#define FN_INFO       0xAC000009u
#define FN_CHILDREN   0xAC00000Au
#define FN_EXECUTE    0xAC00000Bu
#define FN_LOADVM     0xAC00000Cu
#define FN_ROOTS      0xAC00000Du
#define FN_TABLEDATA  0xAC00000Eu
#define FN_PACKAGE    0xAC00000Fu

/* ACPI object types; values of the interpreter use INT/STR/BUF/PKG, plus the two references */
enum { T_ANY = 0, T_INT = 1, T_STR = 2, T_BUF = 3, T_PKG = 4, T_FIELD = 5, T_DEV = 6, T_METHOD = 8,
	T_PROC = 12, T_TZ = 13, V_REF = 20, V_BREF = 21 };

/* status codes of the replies */
enum { S_OK = 0, S_FAIL = 1, S_BADHDR = 2, S_BADNAME = 3, S_TOOLARGE = 4, S_BADTYPE = 5, S_BADINDEX = 9 };

typedef struct val { int t; int64_t i; int n; struct val *e; uint8_t *b; struct val *ref; } val;

typedef struct node {
	uint32_t name;
	int type, parent, child, next, bits, argc;
	val v;                /* Integer, Field, Buffer, Package, or a method's constant result */
	uint8_t *aml;         /* a method's AML body */
	int amllen;
} node;

#define MAX_NODES 512
#define MAX_VM 16
#define MAX_VM_SIZE 4096
#define VM_METHOD 0x10000u
#define VM_DATA 0x20000u

static node ns[MAX_NODES];
static int nn;
static struct { uint32_t name; uint8_t aml[MAX_VM_SIZE]; int len; } vm[MAX_VM];
static int nvm, vmbytes;
static int loaded;
static pthread_mutex_t acpi_lock = PTHREAD_MUTEX_INITIALIZER;

/* ---- values: the interpreter's are taken from an arena emptied at each request ---- */

static uint8_t arena[1 << 20];
static size_t arena_used;
static int persistent;   /* 1 while building the namespace: values are malloc'ed */

static void *alloc(size_t n)
{
	void *p;
	if (persistent)
		return calloc(1, n ? n : 1);
	n = (n + 15) & ~(size_t)15;
	if (arena_used + n > sizeof arena)
		return NULL;
	p = arena + arena_used;
	arena_used += n;
	memset(p, 0, n);
	return p;
}

static val mkint(int64_t i) { val v; memset(&v, 0, sizeof v); v.t = T_INT; v.i = i; return v; }

static val copy(const val *v)
{
	val r = *v;
	int k;
	if (v->t == T_PKG) {
		r.e = alloc(sizeof(val) * (v->n ? v->n : 1));
		if (r.e == NULL) { r.t = T_ANY; return r; }
		for (k = 0; k < v->n; k++)
			r.e[k] = copy(&v->e[k]);
	} else if (v->t == T_BUF || v->t == T_STR) {
		r.b = alloc(v->n + 1);
		if (r.b == NULL) { r.t = T_ANY; return r; }
		memcpy(r.b, v->b, v->n);
	}
	return r;
}

/* ---- the namespace ---- */

static uint32_t seg_of(const char *s, int len)
{
	char b[4] = { '_', '_', '_', '_' };
	uint32_t r;
	memcpy(b, s, len > 4 ? 4 : len);
	memcpy(&r, b, 4);
	return r;
}

static int find_child(int parent, uint32_t name)
{
	int c;
	for (c = ns[parent].child; c >= 0; c = ns[c].next)
		if (ns[c].name == name)
			return c;
	return -1;
}

static int add_child(int parent, uint32_t name, int type)
{
	int c = nn++, *link = &ns[parent].child;
	memset(&ns[c], 0, sizeof(node));
	ns[c].name = name;
	ns[c].type = type;
	ns[c].parent = parent;
	ns[c].child = ns[c].next = -1;
	while (*link >= 0)
		link = &ns[*link].next;
	*link = c;
	return c;
}

/* "\_TZ_.THM0._TMP": the node, made with its missing scopes when create is set; -1 if absent */
static int path_node(const char *path, int create)
{
	int cur = 0;
	if (*path == '\\')
		path++;
	while (*path) {
		const char *dot = strchr(path, '.');
		int len = dot ? (int)(dot - path) : (int)strlen(path);
		uint32_t name = seg_of(path, len);
		int c = find_child(cur, name);
		if (c < 0) {
			if (!create || nn >= MAX_NODES)
				return -1;
			c = add_child(cur, name, T_ANY);
		}
		cur = c;
		path += len + (dot ? 1 : 0);
	}
	return cur;
}

static const char *skip_space(const char *s) { while (*s == ' ' || *s == '\t') s++; return s; }

/* elements of "(1 2) (3 4)" or "1 2 3" up to ')' or the end */
static void parse_elements(const char **s, val *out)
{
	val items[64];
	int n = 0;
	for (;;) {
		*s = skip_space(*s);
		if (**s == 0 || **s == ')' || **s == '#')
			break;
		if (**s == '(') {
			(*s)++;
			parse_elements(s, &items[n]);
			if (**s == ')')
				(*s)++;
		} else {
			char *end;
			items[n] = mkint((int64_t)strtoull(*s, &end, 0));
			if (end == *s)
				break;
			*s = end;
		}
		if (++n == 64)
			break;
	}
	memset(out, 0, sizeof *out);
	out->t = T_PKG;
	out->n = n;
	out->e = alloc(sizeof(val) * (n ? n : 1));
	memcpy(out->e, items, sizeof(val) * n);
}

static int hex_bytes(const char *s, uint8_t *out, int max)
{
	int n = 0;
	unsigned int b;
	int used;
	while (n < max && sscanf(s, " %2x%n", &b, &used) == 1) {
		out[n++] = (uint8_t)b;
		s += used;
	}
	return n;
}

/* One object line: "<path> <type> <value...>" */
static void load_object(const char *line)
{
	char path[256], type[32];
	int used, c;
	const char *rest;
	uint8_t bytes[MAX_VM_SIZE];
	if (sscanf(line, "%255s %31s%n", path, type, &used) != 2)
		return;
	rest = skip_space(line + used);
	c = path_node(path, 1);
	if (c <= 0)
		return;
	node *o = &ns[c];
	if (strcmp(type, "scope") == 0) o->type = T_ANY;
	else if (strcmp(type, "device") == 0) o->type = T_DEV;
	else if (strcmp(type, "processor") == 0) o->type = T_PROC;
	else if (strcmp(type, "thermalzone") == 0) o->type = T_TZ;
	else if (strcmp(type, "integer") == 0) { o->type = T_INT; o->v = mkint((int64_t)strtoull(rest, NULL, 0)); }
	else if (strcmp(type, "field") == 0) {
		char *end;
		o->type = T_FIELD;
		o->bits = (int)strtol(rest, &end, 0);
		o->v = mkint((int64_t)strtoull(end, NULL, 0));
	} else if (strcmp(type, "buffer") == 0) {
		int n = hex_bytes(rest, bytes, MAX_VM_SIZE);
		o->type = T_BUF;
		o->v.t = T_BUF;
		o->v.n = n;
		o->v.b = alloc(n);
		memcpy(o->v.b, bytes, n);
	} else if (strcmp(type, "package") == 0) {
		o->type = T_PKG;
		parse_elements(&rest, &o->v);
	} else if (strcmp(type, "method") == 0) {
		/* "method <n>": returns n; "method aml <argc> <hex>": evaluates the AML */
		o->type = T_METHOD;
		if (strncmp(rest, "aml", 3) == 0) {
			char *end;
			o->argc = (int)strtol(rest + 3, &end, 0);
			o->amllen = hex_bytes(end, bytes, MAX_VM_SIZE);
			o->aml = alloc(o->amllen);
			memcpy(o->aml, bytes, o->amllen);
		} else {
			o->v = mkint((int64_t)strtoull(rest, NULL, 0));
		}
	}
}

static void load_namespace(void)
{
	char key[16];
	int k;
	if (loaded)
		return;
	loaded = 1;
	persistent = 1;
	memset(&ns[0], 0, sizeof(node));
	ns[0].name = seg_of("\\___", 4);
	ns[0].child = ns[0].next = ns[0].parent = -1;
	nn = 1;
	for (k = 1; k < 1000; k++) {
		const char *line;
		snprintf(key, sizeof key, "%d", k);
		line = machine_get("acpi namespace", key);
		if (line)
			load_object(line);
	}
	persistent = 0;
}

/* ---- the AML interpreter ---- */

typedef struct ctx {
	const uint8_t *p, *end;
	val local[8], arg[7], retv;
	int ret, brk, err, scope, depth;
	int nnames;
	uint32_t names[8];
	val namev[8];
} ctx;

static int run(const uint8_t *aml, int len, int scope, val *args, int argc, int depth, val *out);
static void term(ctx *c, val *out);

static const uint8_t *pkg_end(ctx *c)
{
	const uint8_t *s = c->p;
	uint8_t lead = *c->p++;
	int cnt = lead >> 6, k;
	uint32_t len = cnt ? (lead & 0x0Fu) : (lead & 0x3Fu);
	for (k = 0; k < cnt; k++)
		len |= (uint32_t)(*c->p++) << (4 + 8 * k);
	if (s + len > c->end) {
		c->err = 1;
		return c->end;
	}
	return s + len;
}

static int name_lead(uint8_t b) { return b == '\\' || b == '^' || b == 0x2E || b == 0x2F || b == '_' || (b >= 'A' && b <= 'Z'); }

typedef struct { int root, up, n; uint32_t seg[16]; } nstr;

static void parse_name(ctx *c, nstr *s)
{
	int k;
	s->root = s->up = s->n = 0;
	if (*c->p == '\\') { s->root = 1; c->p++; }
	while (*c->p == '^') { s->up++; c->p++; }
	if (*c->p == 0x2E) { c->p++; s->n = 2; }
	else if (*c->p == 0x2F) { c->p++; s->n = *c->p++; }
	else if (*c->p == 0) { c->p++; return; }
	else s->n = 1;
	if (s->n > 16 || c->p + 4 * s->n > c->end) { c->err = 1; s->n = 0; return; }
	for (k = 0; k < s->n; k++, c->p += 4)
		memcpy(&s->seg[k], c->p, 4);
}

/* the namespace node a name refers to from scope (a single name is searched upward) */
static int resolve(const nstr *s, int scope)
{
	int cur = s->root ? 0 : scope, k, found;
	for (k = 0; k < s->up && cur > 0; k++)
		cur = ns[cur].parent;
	if (!s->root && !s->up && s->n == 1) {
		for (; cur >= 0; cur = ns[cur].parent)
			if ((found = find_child(cur, s->seg[0])) >= 0)
				return found;
		return -1;
	}
	for (k = 0; k < s->n && cur >= 0; k++)
		cur = find_child(cur, s->seg[k]);
	return cur;
}

static int vm_find(uint32_t name)
{
	int k;
	for (k = 0; k < nvm; k++)
		if (vm[k].name == name)
			return k;
	return -1;
}

/* the value of a node; a method is evaluated with args */
static void eval_node(int n, val *args, int argc, int depth, val *out, int *err)
{
	node *o = &ns[n];
	switch (o->type) {
	case T_INT: case T_FIELD: case T_BUF: case T_PKG: case T_STR:
		*out = o->v;
		return;
	case T_METHOD:
		if (o->aml) {
			if (run(o->aml, o->amllen, o->parent, args, argc, depth + 1, out) != 0)
				*err = 1;
		} else {
			*out = o->v;
		}
		return;
	default:
		*err = 1;
	}
}

static void name_term(ctx *c, val *out)
{
	nstr s;
	val args[7];
	int k, n, argc = 0, v = -1;
	parse_name(c, &s);
	memset(out, 0, sizeof *out);
	if (s.n == 0 || c->err)
		return;
	if (!s.root && !s.up && s.n == 1) {
		for (k = 0; k < c->nnames; k++)
			if (c->names[k] == s.seg[0]) { *out = c->namev[k]; return; }
		v = vm_find(s.seg[0]);
	}
	if (v >= 0) {
		argc = vm[v].aml[0] & 7;
		for (k = 0; k < argc; k++)
			term(c, &args[k]);
		if (!c->err && run(vm[v].aml + 1, vm[v].len - 1, 0, args, argc, c->depth + 1, out) != 0)
			c->err = 1;
		return;
	}
	n = resolve(&s, c->scope);
	if (n < 0) { c->err = 1; return; }
	if (ns[n].type == T_METHOD)
		for (argc = 0; argc < ns[n].argc; argc++)
			term(c, &args[argc]);
	if (!c->err)
		eval_node(n, args, argc, c->depth, out, &c->err);
}

static int64_t as_int(const val *v)
{
	if (v->t == V_REF) return as_int(v->ref);
	if (v->t == V_BREF) return *v->b;
	return v->t == T_INT ? v->i : 0;
}

/* writes v to the target that follows in the stream */
static void store(ctx *c, const val *v)
{
	uint8_t op = *c->p;
	val r;
	if (op == 0x00) { c->p++; return; }
	if (op >= 0x60 && op <= 0x67) { c->p++; c->local[op - 0x60] = copy(v); return; }
	if (op >= 0x68 && op <= 0x6E) { c->p++; c->arg[op - 0x68] = copy(v); return; }
	if (op == 0x88) {
		term(c, &r);
		if (r.t == V_REF) *r.ref = copy(v);
		else if (r.t == V_BREF) *r.b = (uint8_t)as_int(v);
		else c->err = 1;
		return;
	}
	if (name_lead(op)) {
		nstr s;
		int n, k;
		parse_name(c, &s);
		if (!s.root && !s.up && s.n == 1)
			for (k = 0; k < c->nnames; k++)
				if (c->names[k] == s.seg[0]) { c->namev[k] = copy(v); return; }
		n = resolve(&s, c->scope);
		if (n < 0) { c->err = 1; return; }
		if (ns[n].type == T_INT) ns[n].v.i = as_int(v);
		else if (ns[n].type == T_FIELD) ns[n].v.i = as_int(v) & (ns[n].bits >= 64 ? -1LL : (1LL << ns[n].bits) - 1);
		else c->err = 1;
		return;
	}
	c->err = 1;
}

static void exec(ctx *c, const uint8_t *end)
{
	val v;
	while (c->p < end && !c->ret && !c->brk && !c->err)
		term(c, &v);
}

static void term(ctx *c, val *out)
{
	uint8_t op;
	val a, b;
	const uint8_t *end, *start;
	int k;
	memset(out, 0, sizeof *out);
	if (c->p >= c->end || c->err) { c->err = 1; return; }
	op = *c->p;
	if (name_lead(op)) { name_term(c, out); return; }
	c->p++;
	switch (op) {
	case 0x00: *out = mkint(0); return;
	case 0x01: *out = mkint(1); return;
	case 0xFF: *out = mkint(-1); return;
	case 0x0A: *out = mkint(c->p[0]); c->p += 1; return;
	case 0x0B: *out = mkint(c->p[0] | c->p[1] << 8); c->p += 2; return;
	case 0x0C: *out = mkint((int64_t)((uint32_t)c->p[0] | (uint32_t)c->p[1] << 8 | (uint32_t)c->p[2] << 16 | (uint32_t)c->p[3] << 24)); c->p += 4; return;
	case 0x0E: { uint64_t q = 0; for (k = 7; k >= 0; k--) q = q << 8 | c->p[k]; c->p += 8; *out = mkint((int64_t)q); return; }
	case 0x0D:
		out->t = T_STR;
		out->b = (uint8_t *)c->p;
		while (c->p < c->end && *c->p) c->p++;
		out->n = (int)(c->p - out->b);
		c->p++;
		return;
	case 0x11:
		end = pkg_end(c);
		term(c, &a);
		out->t = T_BUF;
		out->n = (int)as_int(&a);
		out->b = alloc(out->n);
		if (out->b == NULL) { c->err = 1; return; }
		memcpy(out->b, c->p, end - c->p < out->n ? (size_t)(end - c->p) : (size_t)out->n);
		c->p = end;
		return;
	case 0x12:
		end = pkg_end(c);
		out->t = T_PKG;
		out->n = *c->p++;
		out->e = alloc(sizeof(val) * (out->n ? out->n : 1));
		if (out->e == NULL) { c->err = 1; return; }
		for (k = 0; k < out->n && c->p < end; k++)
			term(c, &out->e[k]);
		c->p = end;
		return;
	case 0x08: {
		nstr s;
		parse_name(c, &s);
		term(c, &a);
		if (c->nnames < 8 && s.n > 0) {
			c->names[c->nnames] = s.seg[s.n - 1];
			c->namev[c->nnames++] = copy(&a);
		}
		return;
	}
	case 0x60: case 0x61: case 0x62: case 0x63: case 0x64: case 0x65: case 0x66: case 0x67:
		*out = c->local[op - 0x60]; return;
	case 0x68: case 0x69: case 0x6A: case 0x6B: case 0x6C: case 0x6D: case 0x6E:
		*out = c->arg[op - 0x68]; return;
	case 0x70:
		term(c, &a);
		if (a.t == V_REF) a = *a.ref;
		else if (a.t == V_BREF) a = mkint(*a.b);
		store(c, &a);
		*out = a;
		return;
	case 0x72: case 0x74: case 0x77: case 0x79: case 0x7A: case 0x7B: case 0x7D: case 0x7F: {
		int64_t x, y, r = 0;
		term(c, &a); term(c, &b);
		x = as_int(&a); y = as_int(&b);
		switch (op) {
		case 0x72: r = x + y; break;
		case 0x74: r = x - y; break;
		case 0x77: r = x * y; break;
		case 0x79: r = (int64_t)((uint64_t)x << (y & 63)); break;
		case 0x7A: r = (int64_t)((uint64_t)x >> (y & 63)); break;
		case 0x7B: r = x & y; break;
		case 0x7D: r = x | y; break;
		case 0x7F: r = x ^ y; break;
		}
		*out = mkint(r);
		store(c, out);
		return;
	}
	case 0x75: case 0x76:
		start = c->p;
		term(c, &a);
		*out = mkint(as_int(&a) + (op == 0x75 ? 1 : -1));
		c->p = start;
		store(c, out);
		return;
	case 0x83:
		term(c, &a);
		if (a.t == V_REF) *out = *a.ref;
		else if (a.t == V_BREF) *out = mkint(*a.b);
		else *out = a;
		return;
	case 0x87:
		term(c, &a);
		*out = mkint(a.t == T_PKG || a.t == T_BUF || a.t == T_STR ? a.n : 0);
		return;
	case 0x88:
		term(c, &a); term(c, &b);
		k = (int)as_int(&b);
		if (a.t == T_PKG && k >= 0 && k < a.n) { out->t = V_REF; out->ref = &a.e[k]; }
		else if (a.t == T_BUF && k >= 0 && k < a.n) { out->t = V_BREF; out->b = &a.b[k]; }
		else { c->err = 1; return; }
		a = *out;
		store(c, &a);
		return;
	case 0x90: term(c, &a); term(c, &b); *out = mkint(as_int(&a) && as_int(&b) ? -1 : 0); return;
	case 0x91: term(c, &a); term(c, &b); *out = mkint(as_int(&a) || as_int(&b) ? -1 : 0); return;
	case 0x92: term(c, &a); *out = mkint(as_int(&a) ? 0 : -1); return;
	case 0x93: term(c, &a); term(c, &b); *out = mkint(as_int(&a) == as_int(&b) ? -1 : 0); return;
	case 0x94: term(c, &a); term(c, &b); *out = mkint((uint64_t)as_int(&a) > (uint64_t)as_int(&b) ? -1 : 0); return;
	case 0x95: term(c, &a); term(c, &b); *out = mkint((uint64_t)as_int(&a) < (uint64_t)as_int(&b) ? -1 : 0); return;
	case 0xA0:
		end = pkg_end(c);
		term(c, &a);
		if (as_int(&a)) {
			exec(c, end);
			c->p = end;
			if (c->p < c->end && *c->p == 0xA1) { c->p++; c->p = pkg_end(c); }
		} else {
			c->p = end;
			if (c->p < c->end && *c->p == 0xA1) { c->p++; end = pkg_end(c); exec(c, end); c->p = end; }
		}
		return;
	case 0xA1:
		c->p = pkg_end(c);
		return;
	case 0xA2:
		end = pkg_end(c);
		start = c->p;
		for (k = 0; k < 100000 && !c->err; k++) {
			c->p = start;
			term(c, &a);
			if (!as_int(&a))
				break;
			exec(c, end);
			if (c->ret)
				return;
			if (c->brk) { c->brk = 0; break; }
		}
		c->p = end;
		return;
	case 0xA3:
		return;
	case 0xA4:
		term(c, &c->retv);
		if (c->retv.t == V_REF) c->retv = *c->retv.ref;
		c->ret = 1;
		return;
	case 0xA5:
		c->brk = 1;
		return;
	default:
		c->err = 1;
	}
}

static int run(const uint8_t *aml, int len, int scope, val *args, int argc, int depth, val *out)
{
	ctx c;
	int k;
	if (depth > 16)
		return S_FAIL;
	memset(&c, 0, sizeof c);
	c.p = aml;
	c.end = aml + len;
	c.scope = scope;
	c.depth = depth;
	for (k = 0; k < argc && k < 7; k++)
		c.arg[k] = args[k];
	exec(&c, c.end);
	memset(out, 0, sizeof *out);
	if (c.err)
		return S_FAIL;
	if (c.ret)
		*out = c.retv;
	return S_OK;
}

/* ---- data objects declared with Name () inside a virtual method (TypedData) ---- */

static int data_size(const uint8_t *p, const uint8_t *end)
{
	const uint8_t *s = p;
	ctx c;
	switch (*p) {
	case 0x00: case 0x01: case 0xFF: return 1;
	case 0x0A: return 2;
	case 0x0B: return 3;
	case 0x0C: return 5;
	case 0x0E: return 9;
	case 0x0D: while (p < end && *p) p++; return (int)(p - s) + 1;
	case 0x11: case 0x12:
		memset(&c, 0, sizeof c);
		c.p = p + 1;
		c.end = end;
		return (int)(pkg_end(&c) - s);
	}
	return -1;
}

/* reads (write 0) or writes the integer constant at p */
static int int_const(uint8_t *p, int write, int64_t *value)
{
	int w, k;
	switch (*p) {
	case 0x00: case 0x01: case 0xFF:
		if (!write) { *value = *p == 0x00 ? 0 : *p == 0x01 ? 1 : -1; return S_OK; }
		return (*value == 0 && *p == 0x00) || (*value == 1 && *p == 0x01) ? S_OK : S_TOOLARGE;
	case 0x0A: w = 1; break;
	case 0x0B: w = 2; break;
	case 0x0C: w = 4; break;
	case 0x0E: w = 8; break;
	default: return S_BADTYPE;
	}
	if (!write) {
		uint64_t q = 0;
		for (k = w; k >= 1; k--) q = q << 8 | p[k];
		*value = (int64_t)q;
		return S_OK;
	}
	if (w < 8 && ((uint64_t)*value >> (8 * w)) != 0)
		return S_TOOLARGE;
	for (k = 1; k <= w; k++)
		p[k] = (uint8_t)((uint64_t)*value >> (8 * (k - 1)));
	return S_OK;
}

static int typed_data(int slot, uint32_t name, int write, int64_t *value, int kind, int index, const uint32_t *path, int depth)
{
	uint8_t *aml = vm[slot].aml, *end = aml + vm[slot].len, *p = NULL, *q;
	int k, d, skip;
	for (q = aml + 1; q + 5 < end; q++)
		if (*q == 0x08 && memcmp(q + 1, &name, 4) == 0) { p = q + 5; break; }
	if (p == NULL)
		return S_BADNAME;
	if (kind == 0)
		return int_const(p, write, value);
	if (kind == 1) {
		ctx c;
		int size, hdr;
		if (*p != 0x11)
			return S_BADTYPE;
		memset(&c, 0, sizeof c);
		c.p = p + 1;
		c.end = end;
		q = (uint8_t *)pkg_end(&c);
		hdr = data_size(c.p, end);
		if (hdr < 0)
			return S_BADTYPE;
		size = (int)(q - (c.p + hdr));
		if (index < 0 || index >= size)
			return S_BADINDEX;
		p = (uint8_t *)c.p + hdr + index;
		if (write) {
			if ((uint64_t)*value > 0xFF) return S_TOOLARGE;
			*p = (uint8_t)*value;
		} else {
			*value = *p;
		}
		return S_OK;
	}
	for (d = 0; d < depth; d++) {
		ctx c;
		int count;
		if (*p != 0x12)
			return S_BADTYPE;
		memset(&c, 0, sizeof c);
		c.p = p + 1;
		c.end = end;
		pkg_end(&c);
		count = *c.p++;
		if (path[d] >= (uint32_t)count)
			return S_BADINDEX;
		p = (uint8_t *)c.p;
		for (k = 0; k < (int)path[d]; k++) {
			skip = data_size(p, end);
			if (skip < 0)
				return S_BADTYPE;
			p += skip;
		}
	}
	return int_const(p, write, value);
}

/* ---- firmware tables: RSDT, XSDT, FACP, FACS built from [acpi tables], the others as hex ---- */

typedef struct { uint64_t addr; uint8_t *data; int len; } table;
static table tables[16];
static int ntables, tables_built;

static void put32(uint8_t *p, uint32_t v) { memcpy(p, &v, 4); }
static void put64(uint8_t *p, uint64_t v) { memcpy(p, &v, 8); }

/* a text field of the header from [acpi tables] <key>, padded with spaces to n bytes */
static void put_id(uint8_t *p, const char *key, int n)
{
	const char *v = machine_get("acpi tables", key);
	size_t len = v ? strlen(v) : 0;
	memset(p, ' ', n);
	memcpy(p, v ? v : "", len < (size_t)n ? len : (size_t)n);
}

/* the header of a table built here; its OEM and creator fields come from [acpi tables] */
static void header(uint8_t *t, const char *sig, int len, int rev)
{
	memcpy(t, sig, 4);
	put32(t + 4, (uint32_t)len);
	t[8] = (uint8_t)rev;
	put_id(t + 10, "oem_id", 6);
	put_id(t + 16, "oem_table_id", 8);
	put32(t + 24, (uint32_t)machine_get_u64("acpi tables", "oem_revision", 0));
	put_id(t + 28, "creator_id", 4);
	put32(t + 32, (uint32_t)machine_get_u64("acpi tables", "creator_revision", 0));
}

static void checksum(uint8_t *t, int len, int at)
{
	uint8_t sum = 0;
	int k;
	t[at] = 0;
	for (k = 0; k < len; k++)
		sum += t[k];
	t[at] = (uint8_t)(0 - sum);
}

static void add_table(uint64_t addr, uint8_t *data, int len)
{
	if (ntables < 16 && addr && data) {
		tables[ntables].addr = addr;
		tables[ntables].data = data;
		tables[ntables++].len = len;
	}
}

/* an AML table given as hex in [acpi tables] <key>, <key>.2, <key>.3 ... */
static uint8_t *hex_table(const char *key, int *len)
{
	static uint8_t buf[65536];
	char part[32];
	const char *hex = machine_get("acpi tables", key);
	int k, n = 0;
	uint8_t *t;
	for (k = 2; hex; k++) {
		n += hex_bytes(hex, buf + n, (int)sizeof buf - n);
		snprintf(part, sizeof part, "%s.%d", key, k);
		hex = machine_get("acpi tables", part);
	}
	if (n < 36)
		return NULL;
	t = malloc(n);
	memcpy(t, buf, n);
	*len = n;
	return t;
}

static void build_tables(void)
{
	uint64_t rsdt = machine_get_u64("acpi tables", "rsdt", 0), xsdt = machine_get_u64("acpi tables", "xsdt", 0);
	uint64_t facp = machine_get_u64("acpi tables", "facp", 0), facs = machine_get_u64("acpi tables", "facs", 0);
	uint64_t dsdt = machine_get_u64("acpi tables", "dsdt_address", 0);
	uint64_t listed[8];
	char key[32];
	int nlisted = 0, k, len;
	uint8_t *t;
	if (tables_built)
		return;
	tables_built = 1;
	/* FADT revision 3 (244 bytes): FIRMWARE_CTRL at 36, DSDT at 40, X_FIRMWARE_CTRL at 132, X_DSDT at 140 */
	t = calloc(1, 244);
	header(t, "FACP", 244, 3);
	put32(t + 36, (uint32_t)facs);
	put32(t + 40, (uint32_t)dsdt);
	t[45] = 2;                                   /* preferred profile: mobile */
	put32(t + 56, (uint32_t)machine_get_u64("acpi tables", "pm1a_event", 0x400));
	put32(t + 64, (uint32_t)machine_get_u64("acpi tables", "pm1a_control", 0x404));
	put32(t + 76, (uint32_t)machine_get_u64("acpi tables", "pm_timer", 0x408));
	t[88] = 4; t[89] = 2; t[91] = 4;            /* PM1 event, PM1 control, PM timer lengths */
	put64(t + 132, facs);
	put64(t + 140, dsdt);
	checksum(t, 244, 9);
	add_table(facp, t, 244);
	t = calloc(1, 64);
	memcpy(t, "FACS", 4);
	put32(t + 4, 64);
	put32(t + 8, (uint32_t)machine_get_u64("acpi tables", "hardware_signature", 0));
	t[32] = 1;
	add_table(facs, t, 64);
	add_table(dsdt, hex_table("dsdt", &len), len);
	listed[nlisted++] = facp;
	for (k = 1; k < 8; k++) {
		uint64_t a;
		snprintf(key, sizeof key, "table%d_address", k);
		a = machine_get_u64("acpi tables", key, 0);
		if (!a)
			continue;
		snprintf(key, sizeof key, "table%d", k);
		add_table(a, hex_table(key, &len), len);
		snprintf(key, sizeof key, "table%d_listed", k);
		if (machine_get_u64("acpi tables", key, 1))
			listed[nlisted++] = a;
	}
	t = calloc(1, 36 + 4 * nlisted);
	header(t, "RSDT", 36 + 4 * nlisted, 1);
	for (k = 0; k < nlisted; k++)
		put32(t + 36 + 4 * k, (uint32_t)listed[k]);
	checksum(t, 36 + 4 * nlisted, 9);
	add_table(rsdt, t, 36 + 4 * nlisted);
	t = calloc(1, 36 + 8 * nlisted);
	header(t, "XSDT", 36 + 8 * nlisted, 1);
	for (k = 0; k < nlisted; k++)
		put64(t + 36 + 8 * k, listed[k]);
	checksum(t, 36 + 8 * nlisted, 9);
	add_table(xsdt, t, 36 + 8 * nlisted);
}

static table *table_at(uint64_t addr)
{
	int k;
	for (k = 0; k < ntables; k++)
		if (tables[k].addr == addr)
			return &tables[k];
	return NULL;
}

/* ---- the requests ---- */

#define IN32(k) (((const uint32_t *)in)[k])
#define IN64(k) ((uint64_t)IN32(k) | (uint64_t)IN32((k) + 1) << 32)

static int node_of(uint64_t handle)
{
	return handle >= 1 && handle <= (uint64_t)nn ? (int)handle - 1 : -1;
}

static void pack_result(const val *r, uint32_t *o, unsigned int outlen, unsigned int *ret)
{
	int k, room = (int)(outlen / 4) - 4;
	val v = *r;
	if (v.t == V_REF) v = *v.ref;
	if (v.t == T_INT) {
		o[1] = 1; o[2] = (uint32_t)v.i; o[3] = 1; o[4] = (uint32_t)v.i;
		*ret = 20;
	} else if (v.t == T_PKG) {
		o[1] = 2; o[2] = 0; o[3] = 0;
		for (k = 0; k < v.n && k < room; k++)
			o[4 + k] = (uint32_t)as_int(&v.e[k]);
		o[3] = (uint32_t)k;
		*ret = 16 + 4 * k;
	} else {
		o[1] = 0;
		*ret = 8;
	}
}

static int request(const void *in, unsigned int inlen, uint32_t *o, unsigned int outlen, unsigned int *ret)
{
	uint32_t fn = IN32(0);
	int n, k;
	*ret = 4;
	arena_used = 0;
	switch (fn) {
	case FN_DETECT:
		return S_OK;
	case FN_LOOKUP: {
		int count = (int)IN32(1), cur = 0;
		for (k = 0; k < count && cur >= 0; k++)
			cur = find_child(cur, IN32(2 + k));
		o[1] = cur >= 0; o[2] = cur >= 0 && ns[cur].child >= 0; o[3] = cur >= 0 ? (uint32_t)ns[cur].type : 0;
		o[4] = cur >= 0 ? (uint32_t)cur + 1 : 0;
		*ret = 20;
		return S_OK;
	}
	case FN_BUFBYTE:
		n = node_of(IN32(1));
		if (n < 0) return S_BADNAME;
		if (ns[n].type != T_BUF) return S_BADTYPE;
		k = (int)IN32(2);
		if (k < 0 || k >= ns[n].v.n) return S_BADINDEX;
		if (IN32(3)) ns[n].v.b[k] = (uint8_t)IN32(4);
		o[1] = ns[n].v.b[k];
		*ret = 8;
		return S_OK;
	case FN_INTEGER:
		n = node_of(IN32(1));
		if (n < 0) return S_BADNAME;
		if (ns[n].type != T_INT) return S_BADTYPE;
		if (IN32(2)) ns[n].v.i = (int32_t)IN32(3);
		o[1] = (uint32_t)ns[n].v.i;
		*ret = 8;
		return S_OK;
	case FN_FIELD: {
		/* mode, flags, bit offset, bit size, value, path */
		int mode = (int)IN32(1), offset = (int)IN32(3), size = (int)IN32(4), count = (int)IN32(6), cur = 0;
		uint64_t mask, value = IN32(5);
		for (k = 0; k < count && cur >= 0; k++)
			cur = find_child(cur, IN32(7 + k));
		if (cur < 0) return S_BADNAME;
		if (ns[cur].type != T_FIELD) return S_BADTYPE;
		if (mode == 0) { offset = 0; size = ns[cur].bits; }
		if (size <= 0 || offset < 0 || offset + size > ns[cur].bits) return S_BADINDEX;
		mask = (size >= 64 ? ~0ULL : (1ULL << size) - 1) << offset;
		if (mode == 0 || mode == 2)
			ns[cur].v.i = (int64_t)(((uint64_t)ns[cur].v.i & ~mask) | ((value << offset) & mask));
		o[1] = (uint32_t)(((uint64_t)ns[cur].v.i & mask) >> offset);
		*ret = 8;
		return S_OK;
	}
	case FN_TYPED: {
		/* data handle, name, write, value, kind, size (buffer index), path */
		int slot = (int)(IN32(1) - VM_DATA) - 1, status;
		int64_t value = (int32_t)IN32(4);
		if (IN32(1) < VM_DATA || slot < 0 || slot >= nvm) return S_FAIL;
		status = typed_data(slot, IN32(2), (int)IN32(3), &value, (int)IN32(5), (int)IN32(6), &IN32(8), (int)IN32(7));
		o[1] = (uint32_t)value;
		*ret = 8;
		return status;
	}
	case FN_READVM:
		k = (int)(IN32(1) - VM_DATA) - 1;
		if (IN32(1) < VM_DATA || k < 0 || k >= nvm) return S_BADNAME;
		o[1] = (uint32_t)vm[k].len;
		memcpy(o + 2, vm[k].aml, vm[k].len);
		*ret = 8 + vm[k].len;
		return S_OK;
	case FN_WRITEVM: {
		int offset = (int)IN32(2), length = (int)IN32(3);
		k = (int)(IN32(1) - VM_DATA) - 1;
		if (IN32(1) < VM_DATA || k < 0 || k >= nvm) return S_BADNAME;
		if (offset < 0 || offset >= vm[k].len) return S_TOOLARGE;
		if (length < 0 || offset + length > vm[k].len) return S_BADTYPE;
		memcpy(vm[k].aml + offset, (const uint8_t *)in + 16, length);
		return S_OK;
	}
	case FN_INFO:
		n = node_of(IN64(1));
		if (n < 0) return S_BADNAME;
		o[1] = (uint32_t)ns[n].type;
		o[2] = ns[n].parent >= 0 ? (uint32_t)ns[n].parent + 1 : 0;
		o[3] = ns[n].child >= 0 ? (uint32_t)ns[n].child + 1 : 0;
		*ret = 16;
		return S_OK;
	case FN_CHILDREN: {
		/* 0x40000: scopes (devices, processors, thermal zones), 0x80000: the other objects */
		uint32_t mask = IN32(2);
		int count = 0, room = (int)((outlen - 8) / 16);
		for (n = node_of(IN32(1)); n >= 0 && count < room; n = ns[n].next) {
			int scope = ns[n].type == T_ANY || ns[n].type == T_DEV || ns[n].type == T_PROC || ns[n].type == T_TZ;
			if (!(mask & (scope ? 0x40000u : 0x80000u)))
				continue;
			put64((uint8_t *)o + 8 + 16 * count, (uint64_t)n + 1);
			put32((uint8_t *)o + 16 + 16 * count, ns[n].name);
			put32((uint8_t *)o + 20 + 16 * count, 0);
			count++;
		}
		o[1] = (uint32_t)count;
		*ret = 8 + 16 * count;
		return S_OK;
	}
	case FN_EXECUTE: {
		/* method, scope, argc, args */
		uint64_t method = IN64(1);
		int argc = (int)IN32(5), status;
		val args[7], r;
		for (k = 0; k < argc && k < 7; k++)
			args[k] = mkint((int32_t)IN32(6 + k));
		if (method > VM_METHOD && method <= VM_METHOD + (uint64_t)nvm) {
			k = (int)(method - VM_METHOD) - 1;
			status = run(vm[k].aml + 1, vm[k].len - 1, 0, args, argc, 0, &r);
		} else {
			int err = 0;
			n = node_of(method);
			if (n < 0) return S_BADNAME;
			eval_node(n, args, argc, 0, &r, &err);
			status = err ? S_FAIL : S_OK;
		}
		if (status == S_OK)
			pack_result(&r, o, outlen, ret);
		return status;
	}
	case FN_LOADVM: {
		/* name, index, count, state x3, length, AML */
		int index = (int)IN32(2), count = (int)IN32(3), length = (int)IN32(7);
		if (index == 0) { nvm = 0; vmbytes = 0; }
		if (count > MAX_VM || index >= MAX_VM) return S_BADNAME;
		if (length > MAX_VM_SIZE) return S_TOOLARGE;
		if (length < 2) return S_BADHDR;
		k = vm_find(IN32(1));
		if (k < 0) k = nvm++;
		vm[k].name = IN32(1);
		vm[k].len = length;
		memcpy(vm[k].aml, (const uint8_t *)in + 32, length);
		vmbytes += length;
		o[1] = 1;                                /* scope: the root */
		o[2] = VM_METHOD + (uint32_t)k + 1;
		o[3] = VM_DATA + (uint32_t)k + 1;
		o[4] = (uint32_t)vmbytes;
		o[5] = (uint32_t)nvm;
		o[6] = (uint32_t)(MAX_VM - nvm);
		*ret = 28;
		return S_OK;
	}
	case FN_ROOTS: {
		uint64_t xsdt = machine_get_u64("acpi tables", "xsdt", 0);
		table *x = table_at(xsdt);
		if (x == NULL) return S_FAIL;
		put64((uint8_t *)o + 4, machine_get_u64("acpi tables", "rsdt", 0));
		put64((uint8_t *)o + 12, xsdt);
		n = (x->len - 36) / 8;
		o[5] = (uint32_t)n;
		memcpy((uint8_t *)o + 24, x->data + 36, 8 * n);
		*ret = 24 + 8 * n;
		return S_OK;
	}
	case FN_TABLEDATA: {
		/* address, definition block, bytes delivered so far; reply: full length, delivered, chunk */
		table *t = table_at(IN64(1));
		int from = (int)IN32(4), chunk;
		if (t == NULL || from < 0 || from > t->len) return S_BADNAME;
		chunk = t->len - from;
		if (chunk > (int)outlen - 16) chunk = (int)outlen - 16;
		if (chunk > 1024) chunk = 1024;
		o[1] = (uint32_t)t->len;
		o[2] = (uint32_t)(from + chunk);
		o[3] = (uint32_t)chunk;
		memcpy(o + 4, t->data + from, chunk);
		*ret = 16 + chunk;
		return S_OK;
	}
	case FN_PACKAGE: {
		/* id, write, value, indices */
		int count = (int)IN32(4);
		val *v;
		n = node_of(IN32(1));
		if (n < 0) return S_BADNAME;
		if (ns[n].type != T_PKG) return S_BADTYPE;
		v = &ns[n].v;
		for (k = 0; k < count; k++) {
			if (v->t != T_PKG) return S_BADTYPE;
			if (IN32(5 + k) >= (uint32_t)v->n) return S_BADINDEX;
			v = &v->e[IN32(5 + k)];
		}
		if (v->t != T_INT) return S_BADTYPE;
		if (IN32(2)) v->i = (int32_t)IN32(3);
		o[1] = (uint32_t)v->i;
		*ret = 8;
		return S_OK;
	}
	}
	return -1;
}

int acpi_ioctl(unsigned int code, const void *in, unsigned int inlen, void *out, unsigned int outlen, unsigned int *returned)
{
	int status;
	if (code != IOCTL_NHC_REQUEST || inlen < 4 || (((const uint32_t *)in)[0] & 0xFFFFFF00u) != 0xAC000000u || outlen < 32)
		return 0;
	pthread_mutex_lock(&acpi_lock);
	load_namespace();
	build_tables();
	status = request(in, inlen, out, outlen, returned);
	pthread_mutex_unlock(&acpi_lock);
	if (status < 0)
		return 0;
	((uint32_t *)out)[0] = (uint32_t)status;
	if (*returned < 4)
		*returned = 4;
	return 1;
}
