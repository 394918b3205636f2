/*
 * Drives the backtest engine end to end: a test makes a Recorder, hooks code into on_init or
 * on_tick, lets Porter.run write CSV files into a fresh folder and replay them, then checks the
 * logged callbacks or queries the strategy. Porter.dir is static and names the latest run's
 * folder, so the tests rely on running one at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static CATSBTCSharp.CATSStrategy;

namespace CATSBTCSharp.Tests
{
    public class PorterTests
    {
        /// <summary>
        /// For "tick A.SH 20240103 93000 1 clock ..." the range 2..4 keeps words 2 and 3, giving
        /// "20240103 93000".
        /// </summary>
        private static string[] ticks_of(Recorder s)
        {
            return s.calls.Where(c => c.StartsWith("tick")).Select(c => string.Join(" ", c.Split(' ')[2..4])).ToArray();
        }

        /// <summary>
        /// The CSV rows are shuffled, yet replay goes by date then time, putting the 93001 trade
        /// between ticks; B.SZ rows never arrive as only A.SH is subscribed.
        /// </summary>
        [Fact]
        public void a_backtest_replays_each_day_in_order_to_the_subscribed_codes()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.sub_ticks("A.SH");
                r.sub_transaction("A.SH");
            };
            s.on_tick_do = (r, t) =>
            {
                // The current 93002 tick is still logged, but the 20240103 tick is dropped while
                // that day's session begin and end still come.
                if (t.action_time == 93002)
                {
                    r.unsub_ticks("A.SH");
                }
            };
            // Each params.csv row after the header becomes one pair handed to init.
            Assert.Equal(0, Porter.run("params.csv", "name,value\nsymbol,A.SH\nqty,100\n",
                "ticks.csv", Porter.ticks + "A.SH,20240103,93000,11,1\nA.SH,20240102,93002,9.5,1\nB.SZ,20240102,93001,20,1\nA.SH,20240102,93000,10,1\n",
                "trans.csv", "code,date,time,trade_price,trade_volume,bs_flag\nA.SH,20240102,93001,10,5,B\nB.SZ,20240102,93001,20,5,S\n"));
            Assert.Equal(new Dictionary<string, string> { { "symbol", "A.SH" }, { "qty", "100" } }, s.param);
            Assert.Equal(new[] { "init", "on_init", "begin 20240102", "tick A.SH 20240102 93000 10 clock 20240102 93000000",
                "trans A.SH 93001 10", "tick A.SH 20240102 93002 9.5 clock 20240102 93002000", "end 20240102",
                "begin 20240103", "end 20240103", "done" }, s.calls);
        }

        [Fact]
        public void run_bt_with_another_key_is_refused_and_calls_nothing_back()
        {
            Recorder s = new Recorder();
            string dir = Directory.CreateTempSubdirectory("catsbt").FullName;
            // A key other than the engine's own makes run_bt return -1 before init, any callback
            // or even a log file.
            Assert.Equal(-1, s.run_bt("another key", "inst", Path.Combine(dir, "run.log"), dir, false, 21000, 22000, false));
            Assert.Empty(s.calls);
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        [Fact]
        public void resting_limit_orders_fill_at_or_better_and_only_a_subscribed_account_hears_of_it()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.sub_ticks("A.SH");
                r.sub_order("S0", "acct");
                r.sub_trade("S0", "acct");
            };
            s.on_tick_do = (r, t) =>
            {
                // At price 10 the buy limit at 10 and sell limit at 10.4 rest as NEW; the third
                // order, for an unsubscribed account, gets number 3 but no order or trade
                // callbacks.
                if (t.action_time == 93000)
                {
                    r.order("acct", "1", "0", 10f, 100, "buy");
                    r.order("acct", "2", "0", 10.4f, 100, "sell");
                    r.order("other", "1", "1", 0f, 100, "market");
                }
            };
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240102,93000,10,1\nA.SH,20240102,93001,10.5,1\nA.SH,20240102,93002,10,1\n");
            // At 93001 the price 10.5 passes the 10.4 sell limit, which fills at the better 10.5;
            // at 93002 the price 10 fills the buy. Each fill is reported before its tick reaches
            // on_tick.
            Assert.Equal(new[] { "init", "on_init", "begin 20240102", "tick A.SH 20240102 93000 10 clock 20240102 93000000",
                "entrust 1 True buy", "order 1 acct NEW 0 0", "entrust 2 True sell", "order 2 acct NEW 0 0", "entrust 3 True market",
                "order 2 acct FILLED 100 10.5", "trade 2 acct A.SH 93001 100 10.5", "tick A.SH 20240102 93001 10.5 clock 20240102 93001000",
                "order 1 acct FILLED 100 10", "trade 1 acct A.SH 93002 100 10", "tick A.SH 20240102 93002 10 clock 20240102 93002000",
                "end 20240102", "done" }, s.calls);
        }

        [Fact]
        public void cancel_order_cancels_only_a_resting_order_and_bad_orders_are_refused()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                // These run in on_init, before the first session, so their callbacks follow
                // on_init directly. Side "3" and quantity 0 are refused with an empty order
                // number; the second cancel of order 1 fails as it no longer rests, and order 9
                // never existed.
                r.sub_order("S0", "acct");
                r.order("acct", "1", "0", 10f, 100, "buy");
                r.order("acct", "3", "0", 10f, 100, "bad side");
                r.order("acct", "1", "0", 10f, 0, "no quantity");
                r.cancel_order("1", "S0", "acct", "cancel 1");
                r.cancel_order("1", "S0", "acct", "cancel 1 again");
                r.cancel_order("9", "S0", "acct", "cancel 9");
            };
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240102,93000,9,1\n");
            Assert.Equal(new[] { "init", "on_init", "entrust 1 True buy", "order 1 acct NEW 0 0", "entrust  False bad side",
                "entrust  False no quantity", "cancel 1 True cancel 1", "order 1 acct CANCELED 0 0", "cancel 1 False cancel 1 again",
                "cancel 9 False cancel 9", "begin 20240102", "end 20240102", "done" }, s.calls);
        }

        [Fact]
        public void fills_move_the_fund_by_their_amount_and_fees_and_the_positions()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.init_fund(100000, 0.001, 0.002, 15, 0, 0.001, "S0", "acct");
                r.init_position("B.SZ", 200, 20f, "S0", "acct");
                r.sub_ticks("A.SH");
            };
            s.on_tick_do = (r, t) =>
            {
                if (t.action_time < 93003)
                {
                    // Each market order fills at the next tick's price: buys of 1000 at 10 and
                    // 1000 at 12, then a sale of 500 at 13.
                    r.order("acct", t.action_time < 93002 ? "1" : "2", "1", 0f, t.action_time < 93002 ? 1000u : 500u, null);
                }
            };
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240102,93000,10,1\nA.SH,20240102,93001,10,1\nA.SH,20240102,93002,12,1\nA.SH,20240102,93003,13,1\n");
            Fund fund;
            Position pos;
            Dictionary<string, Position> positions;
            // Balance is 100000 − 10000 − 12000 + 6500 − 51.5 in fees = 84448.5.
            Assert.Equal(0, s.get_fund(out fund));
            // buys of 10000 and 12000 pay the 15 minimum, the sell of 6500 pays 13 and a tax of 6.5
            Assert.Equal((100000.0, 84448.5, 84448.5, 45.0, 51.5, "acct"),
                (fund.beginBalance, fund.currentBalance, fund.enabledBalance, fund.commission, fund.totalFees, fund.fundAcct));
            Assert.Equal(0, s.get_position("A.SH", out pos));
            // 1000 + 1000 − 500 = 1500 shares; cost 11 is 22000 over 2000 bought, unchanged by the
            // sale; last price 13 is the final tick.
            Assert.Equal((1500, 11f, 13f), (pos.currentQty, pos.costPrice, pos.lastPrice));
            Assert.Equal(-1, s.get_position("C.SH", out pos));
            Assert.Equal(0, s.get_positions(out positions));
            // B.SZ is listed from init_position alone, with no trade in it.
            Assert.Equal(new[] { "A.SH", "B.SZ" }, positions.Keys.OrderBy(k => k));
            Assert.Equal((200, 20f), (positions["B.SZ"].currentQty, positions["B.SZ"].costPrice));
        }

        /// <summary>
        /// Only days 20240103 and 20240104 replay, and the range reads back unchanged. Both time
        /// ends are inclusive, so 93000 and 93100 pass and 93200 does not. With cross_night the
        /// window wraps midnight: from 210000 on, or up to 10000, so 5000 and 213000 pass, still in
        /// time order within each day.
        /// </summary>
        [Theory]
        [InlineData(93000, 93100, false, "20240103 93000,20240103 93100,20240104 93000,20240104 93100")]
        [InlineData(210000, 10000, true, "20240103 5000,20240103 213000,20240104 5000,20240104 213000")]
        public void only_the_days_and_times_inside_the_windows_are_replayed(int start, int end, bool cross_night, string expected)
        {
            Recorder s = new Recorder();
            int start_day = 0, end_day = 0;
            s.on_init_do = r =>
            {
                r.set_start_end_day(20240103, 20240104);
                r.set_start_end_time(start, end, cross_night);
                r.get_start_end_day(out start_day, out end_day);
                r.sub_ticks("A.SH");
            };
            string data = Porter.ticks;
            foreach (int day in new[] { 20240102, 20240103, 20240104, 20240105 })
            {
                foreach (int time in new[] { 5000, 93000, 93100, 93200, 213000 })
                {
                    data += "A.SH," + day + "," + time + ",1,1\n";
                }
            }
            Porter.run("ticks.csv", data);
            Assert.Equal((20240103, 20240104), (start_day, end_day));
            Assert.Equal(new[] { "begin 20240103", "begin 20240104" }, s.calls.Where(c => c.StartsWith("begin")));
            Assert.Equal(expected.Split(','), ticks_of(s));
        }

        [Fact]
        public void tables_keep_the_rows_and_columns_asked_for()
        {
            Recorder s = new Recorder();
            Porter.run("daily.csv", "code,date,close,name\nA.SH,20240102,10.5,alpha\nA.SH,20240103,11.5,beta\nB.SZ,20240103,20,beta\n" +
                "A.SH,20240104,12,beta\nA.SH,20240105,13,beta\n");
            DataTable table;
            // The arguments pick code A.SH, dates 20240103 to 20240104 inclusive, columns name
            // then close in that order, and rows with name beta; 20240102, 20240105 and B.SZ fall
            // out.
            Assert.Equal(0, s.load_table("daily", "A.SH", "20240103", "20240104", "name,close", "name=beta", out table));
            Assert.Equal((2, 2), (table.nrow, table.ncol));
            Assert.Equal(new[] { "name=beta:DFT_Str,close=11.5:DFT_Float64", "name=beta:DFT_Str,close=12:DFT_Int64" },
                table.rows.Select(row => string.Join(",", row.fields.Select(f => f.name + "=" + f.value + ":" + f.type))));
            Assert.Equal(-1, s.load_table("missing", "", "", "", "", "", out table));
            // The JSON keeps all CSV columns in file order, strings quoted and numbers bare.
            Assert.Equal("[{\"code\":\"B.SZ\",\"date\":20240103,\"close\":20,\"name\":\"beta\"}]",
                s.load_table_to_json("daily", "B.SZ", "", "", "", ""));
            Assert.Equal("", s.load_table_to_json("daily", "B.SZ", "", "", "", "", 16));
        }

        [Fact]
        public void slices_give_the_ticks_and_bars_of_a_code_inside_the_range_in_order()
        {
            Recorder s = new Recorder();
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240103,93000,12,1\nA.SH,20240102,93000,10,1\nA.SH,20240102,93100,11,1\n" +
                "B.SZ,20240102,93100,20,1\nA.SH,20240103,93100,13,1\n",
                "bars.csv", "code,date,time,open,high,low,close,volume\nA.SH,20240102,93100,1,2,1,1,10\nA.SH,20240102,93200,1,3,1,2,20\n" +
                "A.SH,20240102,93300,2,2,2,3,5\n");
            // The end bound is inclusive: 93000 of 20240103 is kept, 93000 of 20240102 and 93100
            // of 20240103 fall outside, and rows come back in time order though the CSV is not.
            // Only the 93200 bar lies within 93101 to 93259.
            Assert.Equal(new[] { "20240102 93100 11", "20240103 93000 12" },
                s.get_tick_slice("A.SH", 20240102, 93001, 20240103, 93000).Select(t => t.trading_date + " " + t.action_time + " " + t.price));
            Assert.Equal(new[] { "93200 2" }, s.get_bar_slice("A.SH", 20240102, 93101, 20240102, 93259).Select(b => b.time + " " + b.close));
        }

        [Fact]
        public void reference_data_comes_from_the_commodity_and_futures_files()
        {
            Recorder s = new Recorder();
            Porter.run("commodity.csv", "table_name,multiplier,ticksize,lotsize,minorderqty,commodity_type\nA.SH,1,0.01,100,100,0\nIF,300,0.2,1,1,1\n",
                "futures.csv", "future_id_short,code,dominant\nIF,IF2402,0\nIF,IF2403,1\nIC,IC2403,1\n");
            CommodityInfo info;
            // Commodity rows are found by table_name, and a commodity_type of 1 comes back as
            // ASHAREINDEXFUTURE; the dominant contract is the row marked 1, and the list holds
            // each code of the short id in file order.
            Assert.Equal(0, s.get_commodity_info("IF", out info));
            Assert.Equal((300, 0.2f, 1, 1, CommodityType.ASHAREINDEXFUTURE),
                (info.multiplier, info.ticksize, info.lotsize, info.minorderqty, info.commodity_type));
            Assert.Equal(-1, s.get_commodity_info("XX", out info));
            Assert.Equal("IF2403", s.get_dominant_future("IF"));
            Assert.Equal(new[] { "IF2402", "IF2403" }, s.get_future_contracts("IF"));
            Assert.Empty(s.get_future_contracts("XX"));
        }

        /// <summary>
        /// Nothing is subscribed, yet the tick rows still move the clock that drives the timers.
        /// The timer added with true fires at the first time, 93000, and again at 93006, the next
        /// time after 93005 in the data; the one with false first fires one interval later, at
        /// 93002.
        /// </summary>
        [Fact]
        public void a_timer_calls_back_with_its_param_as_the_replay_clock_moves_until_canceled()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                // id is set when add_timer returns, before any firing; on the second call the
                // first cancel returns 0, the repeat -1, and no later param entry follows.
                int id = 0, calls = 0;
                id = r.add_timer(2000, false, p =>
                {
                    r.calls.Add("timer " + p + " " + r.get_HHMMSSsss());
                    if (++calls == 2)
                    {
                        r.calls.Add("cancel_timer " + r.cancel_timer(id) + " " + r.cancel_timer(id));
                    }
                }, "param");
                r.add_timer(5000, true, p => r.calls.Add("timer " + p + " " + r.get_HHMMSSsss()), "now");
            };
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240102,93000,1,1\nA.SH,20240102,93001,1,1\nA.SH,20240102,93002,1,1\n" +
                "A.SH,20240102,93003,1,1\nA.SH,20240102,93004,1,1\nA.SH,20240102,93006,1,1\n");
            Assert.Equal(new[] { "init", "on_init", "begin 20240102", "timer now 93000000", "timer param 93002000", "timer param 93004000",
                "cancel_timer 0 -1", "timer now 93006000", "end 20240102", "done" }, s.calls);
        }

        [Fact]
        public void logs_go_to_the_run_log_file_and_the_instance_folder_is_made()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.infolog(false, "info line");
                r.warnlog(false, "warn line");
                r.errorlog(false, "error line");
            };
            // Before a run the instance folder is an empty string; after, it is the run folder
            // joined with inst and exists on disk.
            Assert.Equal("", s.get_instance_dir());
            Porter.run();
            Assert.Contains("[INFO] info line\n[WARN] warn line\n[ERROR] error line\n", File.ReadAllText(Path.Combine(Porter.dir, "log", "run.log")));
            Assert.Equal(Path.Combine(Porter.dir, "inst"), s.get_instance_dir());
            Assert.True(Directory.Exists(s.get_instance_dir()));
        }
    }
}
