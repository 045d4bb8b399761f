/*
 * Stand-in for the native card-terminal library emvgatessl of the gcs acquirer, with the
 * functions that CPOSGCS.NativeMethods (EvleLia/POS/CPOSGCS.cs) declares. build.sh builds it
 * into the program's folder as libemvgatessl.so, where Mono finds it.
 *
 * egInitInstance reads a config file of key=value lines: terminal, merchant, journal (the file
 * where operations are kept, so that they outlive an instance) and, optionally, decline_over
 * (sales over that many roubles are declined with 51); it returns 0 when it cannot read it.
 * egAuthRequest takes "KKM op [amount [check|urn]]" and answers "code text": 24 connection
 * check, 1 sale, 3 credit, 2 reversal by urn, 4 incass (a new batch starts), 5 incass receipt,
 * 33 short report, 34 full report (the batch's operations, each " urn name amount status" and a
 * dashed line), 32 copy of the last receipt. egGetAuthResult gives the 23 comma-separated fields
 * of the last answer, egGetAuthReceipt its receipt.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_INST 32
#define MAX_OPS 1000

typedef struct {
    char kind;                  /* S sale, C credit, D declined, R reversal, I incass */
    int urn, kkm;
    long amount, left;
    char date[7], time[7];
} Op;

typedef struct {
    int used;
    char terminal[32], merchant[32], journal[512];
    long decline_over;
    char answer[256], result[512], receipt[16384];
} Inst;

static Inst insts[MAX_INST];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int egGetVersion(void)
{
    return 1000000;
}

static void trim(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' '))
        s[--n] = 0;
}

int egInitInstance(const char *cfg)
{
    FILE *f = cfg ? fopen(cfg, "r") : NULL;
    if (!f)
        return 0;
    pthread_mutex_lock(&lock);
    int id = 0;
    for (int i = 0; i < MAX_INST && !id; i++)
        if (!insts[i].used)
            id = i + 1;
    if (id) {
        Inst *in = &insts[id - 1];
        memset(in, 0, sizeof(*in));
        in->used = 1;
        in->decline_over = -1;
        char line[600];
        while (fgets(line, sizeof(line), f)) {
            trim(line);
            char *v = strchr(line, '=');
            if (!v)
                continue;
            *v++ = 0;
            if (!strcmp(line, "terminal"))
                snprintf(in->terminal, sizeof(in->terminal), "%s", v);
            else if (!strcmp(line, "merchant"))
                snprintf(in->merchant, sizeof(in->merchant), "%s", v);
            else if (!strcmp(line, "journal"))
                snprintf(in->journal, sizeof(in->journal), "%s", v);
            else if (!strcmp(line, "decline_over"))
                in->decline_over = (long)(atof(v) * 100 + 0.5);
        }
        if (!in->terminal[0] || !in->journal[0]) {
            in->used = 0;
            id = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    fclose(f);
    return id;
}

int egReleaseInstance(int id)
{
    if (id < 1 || id > MAX_INST || !insts[id - 1].used)
        return 0;
    insts[id - 1].used = 0;
    return 1;
}

/* The batch since the last incass, replayed from the journal; returns the count, *next the next urn. */
static int load(Inst *in, Op *ops, int *next)
{
    int n = 0;
    *next = 1;
    FILE *f = fopen(in->journal, "r");
    if (!f)
        return 0;
    Op op;
    while (fscanf(f, " %c %d %d %ld %6s %6s", &op.kind, &op.urn, &op.kkm, &op.amount, op.date, op.time) == 6) {
        if (op.kind == 'I') {
            n = 0;
        } else if (op.kind == 'R') {
            for (int i = 0; i < n; i++)
                if (ops[i].urn == op.urn)
                    ops[i].left -= op.amount;
        } else if (n < MAX_OPS) {
            op.left = op.kind == 'D' ? 0 : op.amount;
            ops[n++] = op;
            *next = op.urn + 1;
        }
    }
    fclose(f);
    return n;
}

static void record(Inst *in, Op *op)
{
    FILE *f = fopen(in->journal, "a");
    if (f) {
        fprintf(f, "%c %d %d %ld %s %s\n", op->kind, op->urn, op->kkm, op->amount, op->date, op->time);
        fclose(f);
    }
}

static void set_result(Inst *in, Op *op)
{
    if (!op) {
        snprintf(in->result, sizeof(in->result), "%s,%s,,,,,,,,,,,,,,,,,,,,,", in->terminal, in->merchant);
        return;
    }
    /* 0 tid, 1 merchant, 4 pan, 6 amount, 11 urn, 16 auth code, 17 rrn, 21 date, 22 time */
    snprintf(in->result, sizeof(in->result), "%s,%s,,,************%04d,,%ld,,,,,%06d,,,,,%06d,%012d,,,,%s,%s",
             in->terminal, in->merchant, op->urn * 7919 % 10000, op->amount, op->urn,
             (int)((op->urn * 104729L + op->amount) % 1000000), 700000 + op->urn, op->date, op->time);
}

static const char *name(char kind)
{
    return kind == 'S' ? "ОПЛАТА" : kind == 'C' ? "ВОЗВРАТ" : kind == 'R' ? "ОТМЕНА" : "ОТКАЗ";
}

static void totals(Inst *in, Op *ops, int n, char *out, size_t size)
{
    long sum[2] = {0, 0};
    int count[2] = {0, 0};
    for (int i = 0; i < n; i++)
        if (ops[i].left > 0 && ops[i].kind != 'D') {
            count[ops[i].kind == 'C'] += 1;
            sum[ops[i].kind == 'C'] += ops[i].left;
        }
    snprintf(out, size, "Терминал %s\nОПЛАТА: %d на %ld.%02ld\nВОЗВРАТ: %d на %ld.%02ld\n", in->terminal,
             count[0], sum[0] / 100, sum[0] % 100, count[1], sum[1] / 100, sum[1] % 100);
}

static void operation(Inst *in, Op *ops, int n, int next, int kkm, int code, const char *arg1, const char *arg2)
{
    Op op = {0};
    time_t t = time(NULL);
    struct tm tm;
    localtime_r(&t, &tm);
    strftime(op.date, sizeof(op.date), "%y%m%d", &tm);
    strftime(op.time, sizeof(op.time), "%H%M%S", &tm);
    op.kkm = kkm;
    op.amount = arg1 ? atol(arg1) : 0;
    if (code == 2) {
        Op *orig = NULL;
        for (int i = 0; i < n; i++)
            if (arg2 && ops[i].urn == atoi(arg2) && ops[i].left > 0)
                orig = &ops[i];
        if (!orig) {
            snprintf(in->answer, sizeof(in->answer), "12 Операция не найдена");
            set_result(in, NULL);
            return;
        }
        if (op.amount <= 0 || op.amount > orig->left) {
            snprintf(in->answer, sizeof(in->answer), "13 Неверная сумма");
            set_result(in, NULL);
            return;
        }
        op.kind = 'R';
        op.urn = orig->urn;
    } else {
        op.urn = next;
        op.kind = code == 3 ? 'C' : (in->decline_over >= 0 && op.amount > in->decline_over) ? 'D' : 'S';
    }
    record(in, &op);
    set_result(in, &op);
    if (op.kind == 'D') {
        snprintf(in->answer, sizeof(in->answer), "51 Отказ: недостаточно средств");
        return;
    }
    snprintf(in->answer, sizeof(in->answer), "0 Одобрено");
    snprintf(in->receipt, sizeof(in->receipt),
             "%s\nТерминал %s\nКарта: ************%04d\nСумма: %ld.%02ld\nURN: %06d\nДата: %s %s\nОДОБРЕНО\n",
             name(op.kind), in->terminal, op.urn * 7919 % 10000, op.amount / 100, op.amount % 100, op.urn, op.date, op.time);
}

const char *egAuthRequest(int id, int prot, const char *request)
{
    static char unknown[] = "10 Экземпляр не инициализирован";
    (void)prot;
    if (id < 1 || id > MAX_INST || !insts[id - 1].used)
        return unknown;
    Inst *in = &insts[id - 1];
    pthread_mutex_lock(&lock);
    char buf[256], *arg[4] = {0};
    snprintf(buf, sizeof(buf), "%s", request ? request : "");
    int argc = 0;
    for (char *p = strtok(buf, " "); p && argc < 4; p = strtok(NULL, " "))
        arg[argc++] = p;
    static Op ops[MAX_OPS];
    int next, n = load(in, ops, &next);
    int kkm = arg[0] ? atoi(arg[0]) : 1, code = arg[1] ? atoi(arg[1]) : -1;
    if (code != 5 && code != 32)
        in->receipt[0] = 0;
    set_result(in, NULL);
    snprintf(in->answer, sizeof(in->answer), "0 Выполнено");
    if (code == 1 || code == 2 || code == 3) {
        operation(in, ops, n, next, kkm, code, arg[2], arg[3]);
    } else if (code == 4) {
        Op op = {'I', next, kkm, 0, 0, "000000", "000000"};
        char sums[512];
        totals(in, ops, n, sums, sizeof(sums));
        snprintf(in->receipt, sizeof(in->receipt), "ИНКАССАЦИЯ\n%s", sums);
        record(in, &op);
    } else if (code == 34 || code == 33) {
        size_t len = snprintf(in->receipt, sizeof(in->receipt), "%s\n", code == 34 ? "ПОЛНЫЙ ОТЧЕТ" : "КРАТКИЙ ОТЧЕТ");
        for (int i = 0; code == 34 && i < n && len < sizeof(in->receipt) - 200; i++)
            if (ops[i].left > 0)
                len += snprintf(in->receipt + len, sizeof(in->receipt) - len, " %06d %s %ld.%02ld ОДОБРЕНО %s %s\n------------------------\n",
                                ops[i].urn, name(ops[i].kind), ops[i].left / 100, ops[i].left % 100, ops[i].date, ops[i].time);
        totals(in, ops, n, in->receipt + len, sizeof(in->receipt) - len);
    } else if (code == 24) {
        snprintf(in->answer, sizeof(in->answer), "0 Связь с банком есть");
    } else if (code != 5 && code != 32) {
        snprintf(in->answer, sizeof(in->answer), "11 Неизвестная операция");
    }
    pthread_mutex_unlock(&lock);
    return in->answer;
}

const char *egGetAuthResult(int id)
{
    static char empty[] = ",,,,,,,,,,,,,,,,,,,,,,";
    return id >= 1 && id <= MAX_INST && insts[id - 1].used ? insts[id - 1].result : empty;
}

const char *egGetAuthReceipt(int id)
{
    return id >= 1 && id <= MAX_INST && insts[id - 1].used ? insts[id - 1].receipt : "";
}
