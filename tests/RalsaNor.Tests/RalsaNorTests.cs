/*
 * Checks three members of the RalsaNor strategy class by running a real backtest through
 * Porter.run. Each test builds a Recorder and sets its subscriptions in on_init_do, then writes
 * small CSV files and compares the logged callbacks or loaded tables.
 */
using System;
using System.Linq;
using Xunit;
using static CATSBTCSharp.CATSStrategy;

namespace CATSBTCSharp.Tests
{
    // What only RalsaNor's CATSStrategy has: set_backtest_type, set_market and load_table1.
    public class RalsaNorTests
    {
        /// <summary>
        /// In MINUTE mode the two A.SH bars of 20240102 replay in time order, though the CSV lists
        /// 93200 first. In DAILY mode they fold into one bar: open 1 from the earlier bar, high 3
        /// and low 0.5 as extremes, close 2 and time 93200 from the later bar, and volume 10 + 20 =
        /// 30. No tick line is expected in either mode.
        /// </summary>
        [Theory]
        [InlineData(BackTestType.MINUTE, "begin 20240102|bar A.SH 20240102 93100 1 2 0.5 1.5 10|bar A.SH 20240102 93200 1.5 3 1 2 20|" +
            "end 20240102|begin 20240103|bar A.SH 20240103 93100 5 5 5 5 1|end 20240103")]
        [InlineData(BackTestType.DAILY, "begin 20240102|bar A.SH 20240102 93200 1 3 0.5 2 30|end 20240102|" +
            "begin 20240103|bar A.SH 20240103 93100 5 5 5 5 1|end 20240103")]
        public void set_backtest_type_replays_the_minute_bars_or_daily_bars_folded_from_them(BackTestType type, string expected)
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.set_backtest_type(type);
                r.sub_bars("A.SH");
                r.sub_ticks("A.SH");
            };
            Porter.run("bars.csv", "code,date,time,open,high,low,close,volume\nA.SH,20240102,93200,1.5,3,1,2,20\nA.SH,20240102,93100,1,2,0.5,1.5,10\n" +
                "B.SZ,20240102,93100,7,7,7,7,1\nA.SH,20240103,93100,5,5,5,5,1\n",
                "ticks.csv", Porter.ticks + "A.SH,20240102,93000,1,1\n");
            Assert.Equal(new[] { "init", "on_init" }.Concat(expected.Split('|')).Append("done"), s.calls);
        }

        /// <summary>
        /// With the market set to SZ the A.SH subscription yields no tick; the clock shows the
        /// replay time with milliseconds appended, so 93001 becomes 93001000.
        /// </summary>
        [Fact]
        public void set_market_keeps_only_the_codes_of_that_market()
        {
            Recorder s = new Recorder();
            s.on_init_do = r =>
            {
                r.set_market("SZ");
                r.sub_ticks("A.SH");
                r.sub_ticks("B.SZ");
            };
            Porter.run("ticks.csv", Porter.ticks + "A.SH,20240102,93000,1,1\nB.SZ,20240102,93001,2,1\n");
            Assert.Equal(new[] { "tick B.SZ 20240102 93001 2 clock 20240102 93001000" }, s.calls.Where(c => c.StartsWith("tick")));
        }

        [Fact]
        public void load_table1_returns_the_same_rows_as_load_table()
        {
            Recorder s = new Recorder();
            Porter.run("daily.csv", "code,date,close\nA.SH,20240102,10.5\nB.SZ,20240102,20\n");
            DataTable table, table1;
            Assert.Equal(0, s.load_table("daily", "", "", "", "", "", out table));
            Assert.Equal(0, s.load_table1("daily", "", "", "", "", "", out table1));
            Func<DataTable, string> text = t => t.nrow + "x" + t.ncol + ": " + string.Join(" | ", t.rows.Select(row =>
                row.ncol + " " + string.Join(",", row.fields.Select(f => f.name + "=" + f.value + ":" + f.type))));
            // Types are judged per cell, not per column: close is Float64 for 10.5 but Int64 for
            // 20, and each row lists its own column count first.
            Assert.Equal("2x3: 3 code=A.SH:DFT_Str,date=20240102:DFT_Int64,close=10.5:DFT_Float64 | " +
                "3 code=B.SZ:DFT_Str,date=20240102:DFT_Int64,close=20:DFT_Int64", text(table));
            Assert.Equal(text(table), text(table1));
        }
    }
}
