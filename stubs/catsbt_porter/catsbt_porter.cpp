// Stand-in for the CATS backtest porter (catsbt_porter.dll / libcatsbt_porter_py.so).
// The real porter is a native engine that cannot be had here. This plain stand-in exports the entry
// points that the two CATSStrategy files import and computes every answer from the CSV files of the
// backtest's data folder and from the calls it is given. README.md lists its data files.
#include <algorithm>
#include <cstdint>
#include <cstdio>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <filesystem>
#include <fstream>
#include <map>
#include <set>
#include <sstream>
#include <string>
#include <sys/time.h>
#include <vector>

namespace fs = std::filesystem;

#pragma pack(push, 1)
struct TickStruct
{
    char exchg[10];
    char code[32];
    char stock_name[32];
    float price, open, high, low, settle_price, upper_limit, lower_limit;
    uint64_t total_volume, volume;
    double total_turnover, turn_over;
    int64_t open_interest;
    uint32_t diff_interest, trading_date, action_date, action_time;
    float pre_close, pre_settle;
    int64_t pre_interest;
    float bid_prices[10], ask_prices[10];
    uint32_t bid_qty[10], ask_qty[10];
    int32_t stop_mark;
    char future_code[64];
    int32_t ncjbs;
    float close_price, pe_ratio1, pe_ratio2, cur_delta, pre_delta;
    int32_t yieldToMaturity;
    float IOPV, accer, weighted_avg_bid_price, weighted_avg_ask_price;
};

struct TransStruct
{
    char code[32], name[32], function_code[32], order_kind[32], bs_flag[8], datetime[32];
    uint32_t trading_date, date, time;
    double trade_price;
    uint32_t trade_volume, ask_order, bid_order;
};

struct BarStruct
{
    char code[32], name[32];
    uint32_t date, time;
    float open, high, low, close, pre_close;
    double turover;
    uint64_t volume, match_items;
    float interest, settle;
    uint64_t hold, add;
};

struct CommodityInfo
{
    int32_t multiplier;
    float ticksize;
    int32_t lotsize, minorderqty, commodity_type;
};

struct Fund
{
    double currentBalance, enabledBalance;
    char moneyType[2];
    char fundAcct[32];
    double beginBalance;
    double fetchBalance_to_frozenCommission[18];
    double commission;
    double dynamicEquity_to_totalDynprofit[9];
    double totalFees;
};

struct Position
{
    char symbol[32];
    int32_t currentQty, enabledQty;
    float incomeBalance, costPrice, lastPrice, marketValue;
    char stockName[32];
    char frozenQty_to_dutyUsedBail[142];
};

struct DataFieldC
{
    const char* name;
    const char* value;
    int32_t type;
};

struct DataRowC
{
    int32_t ncol;
    DataFieldC fields[100];
};
#pragma pack(pop)

static_assert(sizeof(Fund) == 290 && sizeof(Position) == 230 && sizeof(DataFieldC) == 4 + 2 * sizeof(void*),
              "layouts must match the Pack = 1 structs of CATSStrategy");

// Natural alignment, as OrderUpdateDataC and TradeDataC have no Pack; a C# bool in a struct is 4 bytes.
struct OrderUpdateDataC
{
    const char *acctType, *acct, *catsAcct, *symbol;
    int32_t orderQty;
    float orderPrice;
    const char *tradeSide, *orderType, *orderParam, *orderNo, *corrType, *corrID;
    int32_t filledQty;
    float avgPrice;
    int32_t cancelQty;
    const char* lastTime;
    int32_t status;
    const char *orderTime, *orderDate, *text, *remarks, *clOrderNo;
    int32_t isHistPub, isHistPubFinished;
    const char *histPubErrCode, *subReqId;
    int64_t localTs;
};

struct TradeDataC
{
    const char *acctType, *acct, *symbol, *tradeSide, *orderNo, *tradeNo;
    int32_t quantity;
    float price;
    const char *time, *tradeType;
    double balance;
    int32_t isHistPub, isHistPubFinished;
    const char *histPubErrCode, *subReqId;
    int64_t localTs;
};

typedef int (*InitCB)(DataFieldC* data, int nLen);
typedef int (*OnInitCB)();
typedef int (*SessionCB)(int date);
typedef void (*ReplayDoneCB)();
typedef void (*OnTickCB)(TickStruct data);
typedef void (*OnTransCB)(TransStruct data);
typedef void (*OnBarCB)(BarStruct data);
typedef void (*TradeUpdateCB)(TradeDataC data);
typedef void (*OrderUpdateCB)(OrderUpdateDataC data);
typedef void (*ReplyCB)(const char* orderNo, int bSuccess, const char* message, void* arg);
typedef void (*PositionCB)(Position pos);
typedef void (*TableCB)(void** p, int nLen);
typedef void (*TableRowCB)(DataRowC row);
typedef void (*TickSliceCB)(TickStruct tick);
typedef void (*BarSliceCB)(BarStruct bar);
typedef void (*TimerCB)(void* uuid);

enum { TICK = 0, MINUTE = 1, DAILY = 2 };
enum { NEW = 0, FILLED = 2, CANCELED = 4 };
enum { DFT_Int64 = 4, DFT_Float64 = 6, DFT_Str = 8 };

struct Order
{
    std::string no, acct_type, acct, symbol, side, price_type, param, cl_no, date, time;
    float price = 0, avg_price = 0;
    uint32_t qty = 0, filled = 0, canceled = 0;
    int status = NEW;
};

struct Timer
{
    int interval;
    TimerCB cb;
    void* uuid;
    int64_t last;
    bool started;
    bool due;  // immediately_callback: first call at the next replayed event
};

typedef std::pair<std::string, std::string> Account;

// One engine a process: register_callbacks (a new strategy) starts it afresh.
struct Engine
{
    InitCB init = nullptr;
    OnInitCB on_init = nullptr;
    SessionCB session_begin = nullptr, session_end = nullptr;
    ReplayDoneCB replay_done = nullptr;
    OnTickCB on_tick = nullptr;
    OnTransCB on_trans = nullptr;
    OnBarCB on_bar = nullptr;
    TradeUpdateCB on_trade = nullptr;
    OrderUpdateCB on_order = nullptr;
    ReplyCB on_entrust = nullptr, on_cancel = nullptr;

    std::string data_dir = ".", instance_dir;
    FILE* log = nullptr;
    bool debug = false, run_debug = false, log_data[3] = {false, false, false};
    int backtest_type = TICK;
    std::string market;
    int start_day = 0, end_day = 0, start_time = 0, end_time = 235959;
    bool cross_night = false;
    std::set<std::string> sub_ticks, sub_trans, sub_bars;
    std::set<Account> order_accounts, trade_accounts;
    std::map<int, Order> orders;
    int last_order = 0, last_trade = 0, last_timer = 0;
    Fund fund = {};
    double open_comn = 0, sell_comn = 0, min_comn = 0, open_tax = 0, sell_tax = 0;
    std::map<std::string, Position> positions;
    std::map<int, Timer> timers;
    bool clock_set = false;
    uint32_t date = 0, time = 0;
};

static Engine g;
static const std::string empty;

static std::string s(const char* text)
{
    return text ? text : "";
}

static std::string trim(const std::string& text)
{
    size_t begin = text.find_first_not_of(" \t\r\n");
    size_t end = text.find_last_not_of(" \t\r\n");
    return begin == std::string::npos ? "" : text.substr(begin, end - begin + 1);
}

static std::vector<std::string> split(const std::string& text, char sep)
{
    std::vector<std::string> items;
    std::stringstream stream(text);
    std::string item;
    while (std::getline(stream, item, sep))
    {
        items.push_back(trim(item));
    }
    if (!text.empty() && text.back() == sep)
    {
        items.push_back("");
    }
    return items;
}

template <size_t N> static void put(char (&dst)[N], const std::string& src)
{
    strncpy(dst, src.c_str(), N - 1);
    dst[N - 1] = 0;
}

static void log_line(const char* level, const std::string& text, bool to_console)
{
    std::string line = std::string("[") + level + "] " + text;
    if (g.log)
    {
        fprintf(g.log, "%s\n", line.c_str());
        fflush(g.log);
    }
    if (to_console)
    {
        printf("%s\n", line.c_str());
        fflush(stdout);
    }
}

static void debug(const std::string& text)
{
    if (g.debug || g.run_debug)
    {
        log_line("DEBUG", text, false);
    }
}

// ---- the clock: the current event's during a replay, else the machine's local time ----

static uint32_t clock_date()
{
    if (g.clock_set)
    {
        return g.date;
    }
    time_t now = time(nullptr);
    tm local;
    localtime_r(&now, &local);
    return (local.tm_year + 1900) * 10000 + (local.tm_mon + 1) * 100 + local.tm_mday;
}

// HHMMSS, with the milliseconds in ms.
static uint32_t clock_time(int* ms)
{
    *ms = 0;
    if (g.clock_set)
    {
        return g.time;
    }
    timeval tv;
    gettimeofday(&tv, nullptr);
    tm local;
    localtime_r(&tv.tv_sec, &local);
    *ms = int(tv.tv_usec / 1000);
    return local.tm_hour * 10000 + local.tm_min * 100 + local.tm_sec;
}

static int64_t clock_ms()
{
    int ms;
    uint32_t hhmmss = clock_time(&ms);
    uint32_t date = clock_date();
    int64_t y = date / 10000, m = date / 100 % 100, d = date % 100;
    y -= m <= 2;
    int64_t yoe = y % 400, doy = (153 * (m + (m > 2 ? -3 : 9)) + 2) / 5 + d - 1;
    int64_t days = y / 400 * 146097 + yoe * 365 + yoe / 4 - yoe / 100 + doy;
    int64_t seconds = hhmmss / 10000 * 3600 + hhmmss / 100 % 100 * 60 + hhmmss % 100;
    return (days * 86400 + seconds) * 1000 + ms;
}

// ---- data files: CSV with a header row, columns found by name ----

struct Csv
{
    std::vector<std::string> head;
    std::vector<std::vector<std::string>> rows;

    int col(const std::string& name) const
    {
        auto it = std::find(head.begin(), head.end(), name);
        return it == head.end() ? -1 : int(it - head.begin());
    }

    const std::string& at(const std::vector<std::string>& row, int col) const
    {
        return col >= 0 && col < int(row.size()) ? row[col] : empty;
    }

    const std::string& at(const std::vector<std::string>& row, const std::string& name) const
    {
        return at(row, col(name));
    }
};

static bool read_csv(const std::string& name, Csv& csv)
{
    std::ifstream in(fs::path(g.data_dir) / name);
    std::string line;
    while (std::getline(in, line))
    {
        if (trim(line).empty())
        {
            continue;
        }
        if (csv.head.empty())
        {
            csv.head = split(trim(line), ',');
        }
        else
        {
            csv.rows.push_back(split(trim(line), ','));
        }
    }
    return !csv.head.empty();
}

// The order of (date, time) pairs: YYYYMMDDHHMMSS.
static uint64_t stamp(uint32_t date, uint32_t time)
{
    return date * 1000000ull + time;
}

static uint32_t u32(const std::string& text)
{
    return uint32_t(strtoul(text.c_str(), nullptr, 10));
}

static float f32(const std::string& text)
{
    return float(atof(text.c_str()));
}

static bool load_ticks(std::vector<TickStruct>& ticks)
{
    Csv csv;
    if (!read_csv("ticks.csv", csv))
    {
        return false;
    }
    for (auto& row : csv.rows)
    {
        TickStruct tick = {};
        put(tick.code, csv.at(row, "code"));
        tick.trading_date = tick.action_date = u32(csv.at(row, "trading_date"));
        tick.action_time = u32(csv.at(row, "action_time"));
        tick.price = f32(csv.at(row, "price"));
        tick.volume = strtoull(csv.at(row, "volume").c_str(), nullptr, 10);
        tick.bid_prices[0] = f32(csv.at(row, "bid_price"));
        tick.ask_prices[0] = f32(csv.at(row, "ask_price"));
        tick.bid_qty[0] = u32(csv.at(row, "bid_qty"));
        tick.ask_qty[0] = u32(csv.at(row, "ask_qty"));
        ticks.push_back(tick);
    }
    return true;
}

static void load_trans(std::vector<TransStruct>& trans)
{
    Csv csv;
    read_csv("trans.csv", csv);
    for (auto& row : csv.rows)
    {
        TransStruct tran = {};
        put(tran.code, csv.at(row, "code"));
        tran.trading_date = tran.date = u32(csv.at(row, "date"));
        tran.time = u32(csv.at(row, "time"));
        tran.trade_price = atof(csv.at(row, "trade_price").c_str());
        tran.trade_volume = u32(csv.at(row, "trade_volume"));
        put(tran.bs_flag, csv.at(row, "bs_flag"));
        trans.push_back(tran);
    }
}

static bool load_bars(std::vector<BarStruct>& bars)
{
    Csv csv;
    if (!read_csv("bars.csv", csv))
    {
        return false;
    }
    for (auto& row : csv.rows)
    {
        BarStruct bar = {};
        put(bar.code, csv.at(row, "code"));
        bar.date = u32(csv.at(row, "date"));
        bar.time = u32(csv.at(row, "time"));
        bar.open = f32(csv.at(row, "open"));
        bar.high = f32(csv.at(row, "high"));
        bar.low = f32(csv.at(row, "low"));
        bar.close = f32(csv.at(row, "close"));
        bar.volume = strtoull(csv.at(row, "volume").c_str(), nullptr, 10);
        bars.push_back(bar);
    }
    return true;
}

// ---- orders and the account ----

static Position& position(const std::string& symbol)
{
    auto it = g.positions.find(symbol);
    if (it == g.positions.end())
    {
        Position pos = {};
        put(pos.symbol, symbol);
        it = g.positions.emplace(symbol, pos).first;
    }
    return it->second;
}

static void send_order(const Order& order)
{
    if (!g.on_order || !g.order_accounts.count(Account(order.acct_type, order.acct)))
    {
        return;
    }
    int ms;
    std::string now = std::to_string(clock_time(&ms));
    OrderUpdateDataC data = {};
    data.acctType = order.acct_type.c_str();
    data.acct = order.acct.c_str();
    data.symbol = order.symbol.c_str();
    data.orderQty = int32_t(order.qty);
    data.orderPrice = order.price;
    data.tradeSide = order.side.c_str();
    data.orderType = order.price_type.c_str();
    data.orderParam = order.param.c_str();
    data.orderNo = order.no.c_str();
    data.filledQty = int32_t(order.filled);
    data.avgPrice = order.avg_price;
    data.cancelQty = int32_t(order.canceled);
    data.lastTime = now.c_str();
    data.status = order.status;
    data.orderTime = order.time.c_str();
    data.orderDate = order.date.c_str();
    data.clOrderNo = order.cl_no.c_str();
    g.on_order(data);
}

static void fill(Order& order, float price)
{
    bool buy = order.side == "1";
    double amount = double(price) * order.qty;
    double commission = std::max(g.min_comn, amount * (buy ? g.open_comn : g.sell_comn));
    double tax = amount * (buy ? g.open_tax : g.sell_tax);
    g.fund.currentBalance += buy ? -(amount + commission + tax) : amount - commission - tax;
    g.fund.enabledBalance = g.fund.currentBalance;
    g.fund.commission += commission;
    g.fund.totalFees += commission + tax;

    Position& pos = position(order.symbol);
    int32_t qty = pos.currentQty + (buy ? int32_t(order.qty) : -int32_t(order.qty));
    if (buy && qty != 0)
    {
        pos.costPrice = float((double(pos.costPrice) * pos.currentQty + amount) / qty);
    }
    pos.currentQty = pos.enabledQty = qty;
    pos.lastPrice = price;
    pos.marketValue = qty * price;

    order.status = FILLED;
    order.filled = order.qty;
    order.avg_price = price;
    std::string trade_no = std::to_string(++g.last_trade);
    debug("order " + order.no + " filled: " + std::to_string(order.qty) + " at " + std::to_string(price));
    send_order(order);
    if (g.on_trade && g.trade_accounts.count(Account(order.acct_type, order.acct)))
    {
        int ms;
        std::string now = std::to_string(clock_time(&ms));
        TradeDataC data = {};
        data.acctType = order.acct_type.c_str();
        data.acct = order.acct.c_str();
        data.symbol = order.symbol.c_str();
        data.tradeSide = order.side.c_str();
        data.orderNo = order.no.c_str();
        data.tradeNo = trade_no.c_str();
        data.quantity = int32_t(order.qty);
        data.price = price;
        data.time = now.c_str();
        data.balance = g.fund.currentBalance;
        g.on_trade(data);
    }
}

// Fills each resting order of the code whole: market orders at once, limit orders ("0") at or better.
static void fill_orders(const std::string& code, float price)
{
    std::vector<int> ids;
    for (auto& item : g.orders)
    {
        if (item.second.status == NEW && item.second.symbol == code)
        {
            ids.push_back(item.first);
        }
    }
    for (int id : ids)
    {
        Order& order = g.orders[id];
        bool buy = order.side == "1";
        if (order.status == NEW && (order.price_type != "0" || (buy ? price <= order.price : price >= order.price)))
        {
            fill(order, price);
        }
    }
}

static void run_timers()
{
    int64_t now = clock_ms();
    std::vector<int> ids;
    for (auto& item : g.timers)
    {
        ids.push_back(item.first);
    }
    for (int id : ids)
    {
        auto it = g.timers.find(id);
        if (it == g.timers.end())
        {
            continue;
        }
        Timer& timer = it->second;
        if (timer.due || (timer.started && now - timer.last >= timer.interval))
        {
            timer.due = false;
            timer.started = true;
            timer.last = now;
            debug("timer " + std::to_string(id));
            timer.cb(timer.uuid);
        }
        else if (!timer.started)
        {
            timer.started = true;
            timer.last = now;
        }
    }
}

// ---- the replay ----

static bool in_window(uint32_t date, uint32_t time, const std::string& code)
{
    if ((g.start_day && date < uint32_t(g.start_day)) || (g.end_day && date > uint32_t(g.end_day)))
    {
        return false;
    }
    uint32_t start = uint32_t(g.start_time), end = uint32_t(g.end_time);
    if (g.cross_night ? (time < start && time > end) : (time < start || time > end))
    {
        return false;
    }
    std::string suffix = "." + g.market;
    return g.market.empty() ||
           (code.size() >= suffix.size() && code.compare(code.size() - suffix.size(), suffix.size(), suffix) == 0);
}

static std::vector<BarStruct> fold_daily(const std::vector<BarStruct>& bars)
{
    std::vector<BarStruct> days;
    std::map<std::pair<std::string, uint32_t>, size_t> index;
    for (auto& bar : bars)
    {
        auto key = std::make_pair(std::string(bar.code), bar.date);
        auto it = index.find(key);
        if (it == index.end())
        {
            index[key] = days.size();
            days.push_back(bar);
            continue;
        }
        BarStruct& day = days[it->second];
        day.high = std::max(day.high, bar.high);
        day.low = std::min(day.low, bar.low);
        day.close = bar.close;
        day.volume += bar.volume;
        day.time = bar.time;
    }
    return days;
}

struct Event
{
    uint32_t date, time;
    int kind;  // as set_log_data_flag: 0 tick, 1 transaction, 2 bar
    size_t index;
};

static void replay()
{
    std::vector<TickStruct> all_ticks, ticks;
    std::vector<TransStruct> all_trans, trans;
    std::vector<BarStruct> all_bars, bars;
    std::vector<Event> events;
    if (g.backtest_type == TICK)
    {
        load_ticks(all_ticks);
        load_trans(all_trans);
    }
    else
    {
        load_bars(all_bars);
    }
    std::copy_if(all_ticks.begin(), all_ticks.end(), std::back_inserter(ticks),
                 [](const TickStruct& t) { return in_window(t.trading_date, t.action_time, t.code); });
    std::copy_if(all_trans.begin(), all_trans.end(), std::back_inserter(trans),
                 [](const TransStruct& t) { return in_window(t.date, t.time, t.code); });
    std::copy_if(all_bars.begin(), all_bars.end(), std::back_inserter(bars),
                 [](const BarStruct& b) { return in_window(b.date, b.time, b.code); });
    std::stable_sort(bars.begin(), bars.end(),
                     [](const BarStruct& a, const BarStruct& b) { return stamp(a.date, a.time) < stamp(b.date, b.time); });
    if (g.backtest_type == DAILY)
    {
        bars = fold_daily(bars);
    }
    for (size_t i = 0; i < ticks.size(); i++)
    {
        events.push_back({ticks[i].trading_date, ticks[i].action_time, 0, i});
    }
    for (size_t i = 0; i < trans.size(); i++)
    {
        events.push_back({trans[i].date, trans[i].time, 1, i});
    }
    for (size_t i = 0; i < bars.size(); i++)
    {
        events.push_back({bars[i].date, bars[i].time, 2, i});
    }
    std::stable_sort(events.begin(), events.end(),
                     [](const Event& a, const Event& b) { return stamp(a.date, a.time) < stamp(b.date, b.time); });

    for (size_t i = 0; i < events.size();)
    {
        uint32_t day = events[i].date;
        debug("session begin " + std::to_string(day));
        g.session_begin(int(day));
        for (; i < events.size() && events[i].date == day; i++)
        {
            const Event& event = events[i];
            g.clock_set = true;
            g.date = event.date;
            g.time = event.time;
            run_timers();
            if (event.kind == 0)
            {
                TickStruct& tick = ticks[event.index];
                fill_orders(tick.code, tick.price);
                if (g.log_data[0])
                {
                    log_line("INFO", "tick " + std::string(tick.code) + " " + std::to_string(tick.action_time) + " price=" + std::to_string(tick.price), false);
                }
                if (g.sub_ticks.count(tick.code))
                {
                    g.on_tick(tick);
                }
            }
            else if (event.kind == 1)
            {
                TransStruct& tran = trans[event.index];
                if (g.log_data[1])
                {
                    log_line("INFO", "transaction " + std::string(tran.code) + " " + std::to_string(tran.time) + " price=" + std::to_string(tran.trade_price), false);
                }
                if (g.sub_trans.count(tran.code))
                {
                    g.on_trans(tran);
                }
            }
            else
            {
                BarStruct& bar = bars[event.index];
                fill_orders(bar.code, bar.close);
                if (g.log_data[2])
                {
                    log_line("INFO", "bar " + std::string(bar.code) + " " + std::to_string(bar.time) + " close=" + std::to_string(bar.close), false);
                }
                if (g.sub_bars.count(bar.code) && g.on_bar)
                {
                    g.on_bar(bar);
                }
            }
        }
        debug("session end " + std::to_string(day));
        g.session_end(int(day));
    }
    debug("replay done");
    g.replay_done();
}

// ---- tables ----

struct Selection
{
    Csv csv;
    std::vector<int> cols;
    std::vector<const std::vector<std::string>*> rows;
};

static int select_table(const char* table_name, const char* instruments, const char* start_date, const char* end_date,
                        const char* fields, const char* cond, Selection& sel)
{
    Csv& csv = sel.csv;
    if (!read_csv(s(table_name) + ".csv", csv))
    {
        return -1;
    }
    std::string wanted = trim(s(fields));
    for (size_t i = 0; i < csv.head.size(); i++)
    {
        sel.cols.push_back(int(i));
    }
    if (!wanted.empty() && wanted != "*")
    {
        sel.cols.clear();
        for (auto& name : split(wanted, ','))
        {
            if (csv.col(name) >= 0)
            {
                sel.cols.push_back(csv.col(name));
            }
        }
    }
    std::vector<std::string> codes = split(s(instruments), ',');
    codes.erase(std::remove(codes.begin(), codes.end(), ""), codes.end());
    std::string condition = s(cond);
    size_t eq = condition.find('=');
    int cond_col = eq == std::string::npos ? -1 : csv.col(trim(condition.substr(0, eq)));
    if (eq != std::string::npos && cond_col < 0)
    {
        return -1;
    }
    std::string cond_value = eq == std::string::npos ? "" : trim(condition.substr(eq + 1));
    long start = atol(s(start_date).c_str()), end = atol(s(end_date).c_str());
    int code_col = csv.col("code"), date_col = csv.col("date");
    for (auto& row : csv.rows)
    {
        long date = atol(csv.at(row, date_col).c_str());
        if ((code_col >= 0 && !codes.empty() && std::find(codes.begin(), codes.end(), csv.at(row, code_col)) == codes.end()) ||
            (date_col >= 0 && ((start && date < start) || (end && date > end))) ||
            (cond_col >= 0 && csv.at(row, cond_col) != cond_value))
        {
            continue;
        }
        sel.rows.push_back(&row);
    }
    return 0;
}

static int value_type(const std::string& value)
{
    size_t i = value.size() > 1 && value[0] == '-' ? 1 : 0, digits = 0, dots = 0;
    for (; i < value.size(); i++)
    {
        if (value[i] == '.' && digits > 0 && dots == 0 && i + 1 < value.size())
        {
            dots++;
        }
        else if (isdigit((unsigned char)value[i]))
        {
            digits++;
        }
        else
        {
            return DFT_Str;
        }
    }
    return digits == 0 ? DFT_Str : dots ? DFT_Float64 : DFT_Int64;
}

static std::string json_string(const std::string& text)
{
    std::string out = "\"";
    for (unsigned char c : text)
    {
        if (c == '"' || c == '\\')
        {
            out += '\\';
            out += char(c);
        }
        else if (c < 0x20)
        {
            char code[8];
            snprintf(code, sizeof(code), "\\u%04x", c);
            out += code;
        }
        else
        {
            out += char(c);
        }
    }
    return out + "\"";
}

// ---- the exports ----

extern "C"
{

void register_callbacks(InitCB initcb, OnInitCB oinitcb, SessionCB sbegincb, SessionCB sendcb, ReplayDoneCB rdonecb,
                        OnTickCB otickcb, OnTransCB otranscb, TradeUpdateCB otradecb, OrderUpdateCB oordercb,
                        ReplyCB oentrustcb, ReplyCB ocancelcb, OnBarCB obarcb)
{
    if (g.log)
    {
        fclose(g.log);
    }
    g = Engine();
    g.init = initcb;
    g.on_init = oinitcb;
    g.session_begin = sbegincb;
    g.session_end = sendcb;
    g.replay_done = rdonecb;
    g.on_tick = otickcb;
    g.on_trans = otranscb;
    g.on_trade = otradecb;
    g.on_order = oordercb;
    g.on_entrust = oentrustcb;
    g.on_cancel = ocancelcb;
    g.on_bar = obarcb;
}

int run_backtest(const char* instance_id, const char* log_file_name, const char* cfg_file_path, int is_debug,
                 int req_port, int sub_port, int is_real_trading, int need_ai_eval)
{
    if (is_real_trading)
    {
        log_line("ERROR", "run_backtest: the porter stand-in does no real trading", true);
        return -1;
    }
    if (!g.init)
    {
        log_line("ERROR", "run_backtest: no callbacks are registered", true);
        return -1;
    }
    if (g.log)
    {
        fclose(g.log);
        g.log = nullptr;
    }
    std::error_code ec;
    fs::path log_path(s(log_file_name));
    if (log_path.has_parent_path())
    {
        fs::create_directories(log_path.parent_path(), ec);
    }
    g.log = log_path.empty() ? nullptr : fopen(log_path.c_str(), "a");
    g.data_dir = s(cfg_file_path).empty() ? "." : s(cfg_file_path);
    g.instance_dir = (fs::path(g.data_dir) / s(instance_id)).string();
    fs::create_directories(g.instance_dir, ec);
    g.run_debug = is_debug != 0;
    log_line("INFO", "run_backtest: instance_id=" + s(instance_id) + " req_port=" + std::to_string(req_port) +
                         " sub_port=" + std::to_string(sub_port) + " need_ai_eval=" + std::to_string(need_ai_eval), false);

    Csv params;
    read_csv("params.csv", params);
    std::vector<DataFieldC> fields;
    for (auto& row : params.rows)
    {
        fields.push_back({params.at(row, "name").c_str(), params.at(row, "value").c_str(), DFT_Str});
    }
    int ret = g.init(fields.data(), int(fields.size()));
    debug("init returned " + std::to_string(ret));
    if (ret == 0)
    {
        ret = g.on_init();
        debug("on_init returned " + std::to_string(ret));
    }
    if (ret == 0)
    {
        replay();
    }
    g.clock_set = false;
    return ret;
}

int submit_order(const char* acctType, const char* acct, const char* symbol, const char* tradeSide, const char* priceType,
                 float price, uint32_t qty, const char* orderParam, const char* clOrderNo, void* arg)
{
    std::string reason = qty == 0 ? "quantity is 0" : s(symbol).empty() ? "symbol is empty" : "";
    if (reason.empty() && s(tradeSide) != "1" && s(tradeSide) != "2")
    {
        reason = "tradeSide must be 1 (buy) or 2 (sell)";
    }
    if (!reason.empty())
    {
        debug("order refused: " + reason);
        g.on_entrust("", 0, reason.c_str(), arg);
        return -1;
    }
    int ms;
    Order& order = g.orders[++g.last_order];
    order.no = std::to_string(g.last_order);
    order.acct_type = s(acctType);
    order.acct = s(acct);
    order.symbol = s(symbol);
    order.side = s(tradeSide);
    order.price_type = s(priceType);
    order.param = s(orderParam);
    order.cl_no = s(clOrderNo);
    order.time = std::to_string(clock_time(&ms));
    order.date = std::to_string(clock_date());
    order.price = price;
    order.qty = qty;
    debug("order " + order.no + " accepted");
    g.on_entrust(order.no.c_str(), 1, "", arg);
    send_order(order);
    return 0;
}

int cancel_order(const char* orderNo, const char* acctType, const char* acct, void* arg)
{
    auto it = g.orders.find(atoi(s(orderNo).c_str()));
    if (it == g.orders.end() || it->second.no != s(orderNo) || it->second.status != NEW)
    {
        g.on_cancel(orderNo, 0, ("no resting order " + s(orderNo)).c_str(), arg);
        return -1;
    }
    Order& order = it->second;
    order.status = CANCELED;
    order.canceled = order.qty;
    debug("order " + order.no + " canceled");
    g.on_cancel(order.no.c_str(), 1, "", arg);
    send_order(order);
    return 0;
}

int sub_ticks(const char* symbol)
{
    g.sub_ticks.insert(s(symbol));
    return 0;
}

int unsub_ticks(const char* symbol)
{
    g.sub_ticks.erase(s(symbol));
    return 0;
}

int sub_transaction(const char* symbol)
{
    g.sub_trans.insert(s(symbol));
    return 0;
}

int unsub_transaction(const char* symbol)
{
    g.sub_trans.erase(s(symbol));
    return 0;
}

int sub_bars(const char* symbol)
{
    g.sub_bars.insert(s(symbol));
    return 0;
}

int unsub_bars(const char* symbol)
{
    g.sub_bars.erase(s(symbol));
    return 0;
}

int sub_order(const char* acct_type, const char* acct)
{
    g.order_accounts.insert(Account(s(acct_type), s(acct)));
    return 0;
}

int sub_trade(const char* acct_type, const char* acct)
{
    g.trade_accounts.insert(Account(s(acct_type), s(acct)));
    return 0;
}

void infolog(int to_console, const char* info)
{
    log_line("INFO", s(info), to_console);
}

void warnlog(int to_console, const char* info)
{
    log_line("WARN", s(info), to_console);
}

void errorlog(int to_console, const char* info)
{
    log_line("ERROR", s(info), to_console);
}

void set_debug(int isdebug)
{
    g.debug = isdebug != 0;
}

void set_log_data_flag(int data_type, int v)
{
    if (data_type >= 0 && data_type < 3)
    {
        g.log_data[data_type] = v != 0;
    }
}

uint32_t get_YYYYMMDD()
{
    return clock_date();
}

uint32_t get_HHMMSSsss()
{
    int ms;
    uint32_t hhmmss = clock_time(&ms);
    return hhmmss * 1000 + uint32_t(ms);
}

int set_start_end_time(int start_hhmmss, int end_hhmmss, int is_cross_night)
{
    g.start_time = start_hhmmss;
    g.end_time = end_hhmmss;
    g.cross_night = is_cross_night != 0;
    return 0;
}

int set_start_end_day(int start_day, int end_day)
{
    g.start_day = start_day;
    g.end_day = end_day;
    return 0;
}

void get_start_end_day(int* start_day, int* end_day)
{
    *start_day = g.start_day;
    *end_day = g.end_day;
}

void set_backtest_type(int type)
{
    g.backtest_type = type;
}

void set_market(const char* market)
{
    g.market = s(market);
}

int init_fund(double beginBalance, const char* acct_type, const char* acct)
{
    g.fund = {};
    g.fund.beginBalance = g.fund.currentBalance = g.fund.enabledBalance = beginBalance;
    put(g.fund.fundAcct, s(acct));
    return 0;
}

int init_fund_and_fee(double begin_balance, double open_comn, double sell_comn, double min_comn, double open_tax,
                      double sell_tax, const char* acct_type, const char* acct, const char* money_type)
{
    init_fund(begin_balance, acct_type, acct);
    put(g.fund.moneyType, s(money_type));
    g.open_comn = open_comn;
    g.sell_comn = sell_comn;
    g.min_comn = min_comn;
    g.open_tax = open_tax;
    g.sell_tax = sell_tax;
    return 0;
}

int get_fund(Fund* fund)
{
    *fund = g.fund;
    return 0;
}

int init_position(const char* symbol, int qty, float cost, const char* acct_type, const char* acct, const char* longShort)
{
    Position& pos = position(s(symbol));
    pos.currentQty = pos.enabledQty = qty;
    pos.costPrice = pos.lastPrice = cost;
    pos.marketValue = qty * cost;
    return 0;
}

int get_position(const char* symbol, Position* pos)
{
    auto it = g.positions.find(s(symbol));
    if (it == g.positions.end())
    {
        return -1;
    }
    *pos = it->second;
    return 0;
}

int get_positions(PositionCB cb)
{
    for (auto& item : g.positions)
    {
        cb(item.second);
    }
    return 0;
}

int get_commodity_info(const char* table_name, CommodityInfo* info)
{
    Csv csv;
    read_csv("commodity.csv", csv);
    for (auto& row : csv.rows)
    {
        if (csv.at(row, "table_name") == s(table_name))
        {
            info->multiplier = atoi(csv.at(row, "multiplier").c_str());
            info->ticksize = f32(csv.at(row, "ticksize"));
            info->lotsize = atoi(csv.at(row, "lotsize").c_str());
            info->minorderqty = atoi(csv.at(row, "minorderqty").c_str());
            info->commodity_type = atoi(csv.at(row, "commodity_type").c_str());
            return 0;
        }
    }
    return -1;
}

int get_dominant_future(const char* future_id_short, char* ptr)
{
    Csv csv;
    read_csv("futures.csv", csv);
    for (auto& row : csv.rows)
    {
        if (csv.at(row, "future_id_short") == s(future_id_short) && csv.at(row, "dominant") == "1")
        {
            strcpy(ptr, csv.at(row, "code").c_str());
            return 0;
        }
    }
    return -1;
}

int get_future_contracts_data_field(const char* future_id_short, TableCB cb)
{
    Csv csv;
    read_csv("futures.csv", csv);
    std::vector<void*> p(1000);
    int n = 0;
    for (auto& row : csv.rows)
    {
        if (csv.at(row, "future_id_short") == s(future_id_short))
        {
            p.resize(3 * (n + 1) + 1000);
            p[3 * n] = (void*)"code";
            p[3 * n + 1] = (void*)csv.at(row, "code").c_str();
            p[3 * n + 2] = (void*)(intptr_t)DFT_Str;
            n++;
        }
    }
    if (n == 0)
    {
        return -1;
    }
    cb(p.data(), n);
    return 0;
}

// Each row is one callback of name/value/type triples; the type travels as the pointer's own value.
int load_table(const char* tableName, const char* instruments, const char* startDate, const char* endDate,
               const char* fields, const char* cond, TableCB ltablecb, int datasource)
{
    Selection sel;
    if (select_table(tableName, instruments, startDate, endDate, fields, cond, sel) != 0)
    {
        return -1;
    }
    size_t n = sel.cols.size();
    std::vector<void*> p(3 * n + 1000);
    for (auto* row : sel.rows)
    {
        for (size_t i = 0; i < n; i++)
        {
            const std::string& value = sel.csv.at(*row, sel.cols[i]);
            p[3 * i] = (void*)sel.csv.head[sel.cols[i]].c_str();
            p[3 * i + 1] = (void*)value.c_str();
            p[3 * i + 2] = (void*)(intptr_t)value_type(value);
        }
        ltablecb(p.data(), int(n));
    }
    return 0;
}

int load_table1(const char* tableName, const char* instruments, const char* startDate, const char* endDate,
                const char* fields, const char* cond, TableRowCB ltablecb, int datasource)
{
    Selection sel;
    if (select_table(tableName, instruments, startDate, endDate, fields, cond, sel) != 0)
    {
        return -1;
    }
    for (auto* row : sel.rows)
    {
        DataRowC data = {};
        data.ncol = int32_t(std::min<size_t>(sel.cols.size(), 100));
        for (int i = 0; i < data.ncol; i++)
        {
            const std::string& value = sel.csv.at(*row, sel.cols[i]);
            data.fields[i] = {sel.csv.head[sel.cols[i]].c_str(), value.c_str(), value_type(value)};
        }
        ltablecb(data);
    }
    return 0;
}

int load_table_to_json(char* data, int bufferSize, const char* tableName, const char* instruments, const char* startDate,
                       const char* endDate, const char* fields, const char* cond, int datasource)
{
    Selection sel;
    if (select_table(tableName, instruments, startDate, endDate, fields, cond, sel) != 0)
    {
        return -1;
    }
    std::string json = "[";
    for (auto* row : sel.rows)
    {
        json += json.size() > 1 ? ",{" : "{";
        for (size_t i = 0; i < sel.cols.size(); i++)
        {
            const std::string& value = sel.csv.at(*row, sel.cols[i]);
            json += (i ? "," : "") + json_string(sel.csv.head[sel.cols[i]]) + ":" +
                    (value_type(value) == DFT_Str ? json_string(value) : value);
        }
        json += "}";
    }
    json += "]";
    if (int(json.size()) + 1 > bufferSize)
    {
        return -100;
    }
    memcpy(data, json.c_str(), json.size() + 1);
    return 0;
}

static int get_slice(const std::string& symbol, int startDate, int startTime, int endDate, int endTime, TickSliceCB tick_cb, BarSliceCB bar_cb)
{
    std::vector<TickStruct> ticks;
    std::vector<BarStruct> bars;
    if (tick_cb ? !load_ticks(ticks) : !load_bars(bars))
    {
        return -1;
    }
    uint64_t from = stamp(uint32_t(startDate), uint32_t(startTime)), to = stamp(uint32_t(endDate), uint32_t(endTime));
    auto inside = [&](const char* code, uint32_t date, uint32_t time)
    {
        return symbol == code && stamp(date, time) >= from && stamp(date, time) <= to;
    };
    std::stable_sort(ticks.begin(), ticks.end(), [](const TickStruct& a, const TickStruct& b)
                     { return stamp(a.trading_date, a.action_time) < stamp(b.trading_date, b.action_time); });
    std::stable_sort(bars.begin(), bars.end(), [](const BarStruct& a, const BarStruct& b)
                     { return stamp(a.date, a.time) < stamp(b.date, b.time); });
    for (auto& tick : ticks)
    {
        if (inside(tick.code, tick.trading_date, tick.action_time))
        {
            tick_cb(tick);
        }
    }
    for (auto& bar : bars)
    {
        if (inside(bar.code, bar.date, bar.time))
        {
            bar_cb(bar);
        }
    }
    return 0;
}

int get_tick_slice(const char* symbol, int startDate, int startTime, int endDate, int endTime, TickSliceCB cb)
{
    return get_slice(s(symbol), startDate, startTime, endDate, endTime, cb, nullptr);
}

int get_bar_slice(const char* symbol, int startDate, int startTime, int endDate, int endTime, BarSliceCB cb)
{
    return get_slice(s(symbol), startDate, startTime, endDate, endTime, nullptr, cb);
}

int get_instance_dir(char* ptr)
{
    if (g.instance_dir.empty())
    {
        return -1;
    }
    strcpy(ptr, g.instance_dir.c_str());
    return 0;
}

int add_timer(int interval, int immediately_callback, TimerCB cb, void* uuid)
{
    int id = ++g.last_timer;
    g.timers[id] = {interval, cb, uuid, clock_ms(), g.clock_set, immediately_callback != 0};
    return id;
}

int cancel_timer(int timerId)
{
    return g.timers.erase(timerId) ? 0 : -1;
}

}
