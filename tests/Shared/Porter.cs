using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

// One engine a process: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CATSBTCSharp.Tests
{
    // A strategy as a user writes one: it records what the porter calls back, and runs the test's hooks.
    public class Recorder : CATSStrategy
    {
        public List<string> calls = new List<string>();
        public Dictionary<string, string> param;
        public Action<Recorder> on_init_do;
        public Action<Recorder, TickStruct> on_tick_do;

        public override int init(Dictionary<string, string> p)
        {
            param = p;
            calls.Add("init");
            return 0;
        }

        public override int on_init()
        {
            calls.Add("on_init");
            on_init_do?.Invoke(this);
            return 0;
        }

        public override int on_session_begin(int date)
        {
            calls.Add("begin " + date);
            return 0;
        }

        public override int on_session_end(int date)
        {
            calls.Add("end " + date);
            return 0;
        }

        public override void on_tick(TickStruct data)
        {
            calls.Add("tick " + data.code + " " + data.trading_date + " " + data.action_time + " " + data.price + " clock " +
                get_YYYYMMDD() + " " + get_HHMMSSsss());
            on_tick_do?.Invoke(this, data);
        }

        public override void on_transaction(TransStruct data)
        {
            calls.Add("trans " + data.code + " " + data.time + " " + data.trade_price);
        }

        public override void on_bar(BarStruct data)
        {
            calls.Add("bar " + data.code + " " + data.date + " " + data.time + " " + data.open + " " + data.high + " " +
                data.low + " " + data.close + " " + data.volume);
        }

        public override void on_entrust(string orderNo, bool bSuccess, string message, object arg = null)
        {
            calls.Add("entrust " + orderNo + " " + bSuccess + " " + arg);
        }

        public override void on_cancel(string orderNo, bool bSuccess, string message, object arg = null)
        {
            calls.Add("cancel " + orderNo + " " + bSuccess + " " + arg);
        }

        public override void on_order(OrderUpdateData data)
        {
            calls.Add("order " + data.orderNo + " " + data.acct + " " + data.status + " " + data.filledQty + " " + data.avgPrice);
        }

        public override void on_trade(TradeData data)
        {
            calls.Add("trade " + data.orderNo + " " + data.acct + " " + data.symbol + " " + data.time + " " + data.quantity + " " +
                data.price);
        }

        public override void on_replay_done()
        {
            calls.Add("done");
        }

        public void order(string acct, string side, string price_type, float price, uint qty, object arg)
        {
            OrderRequest req = new OrderRequest();
            req.acctType = "S0";
            req.acct = acct;
            req.symbol = "A.SH";
            req.tradeSide = side;
            req.priceType = price_type;
            req.price = price;
            req.qty = qty;
            submit_order(req, arg);
        }
    }

    public static class Porter
    {
#if RALSANOR
        private const string dllName = "libcatsbt_porter_py.so";
#else
        private const string dllName = "catsbt_porter.dll";
#endif

        // The porter's own entry point: the tests start a backtest behind run_bt's key check.
        [DllImport(dllName, CharSet = CharSet.Ansi)]
        private static extern int run_backtest(string instance_id, string log_file_name, string cfg_file_path,
            bool is_debug, int req_port, int sub_port, bool is_real_trading, bool need_ai_eval);

        public const string ticks = "code,trading_date,action_time,price,volume\n";

        public static string dir;

        // Writes the data files (name, content, ...) into a fresh folder and runs the backtest there.
        public static int run(params string[] files)
        {
            dir = Directory.CreateTempSubdirectory("catsbt").FullName;
            for (int i = 0; i < files.Length; i += 2)
            {
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            }
            return run_backtest("inst", Path.Combine(dir, "log", "run.log"), dir, false, 21000, 22000, false, false);
        }
    }
}
