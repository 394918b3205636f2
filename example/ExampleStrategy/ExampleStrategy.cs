/*
 * A strategy for the CATSBTCSharp framework. init reads its settings from the param dictionary,
 * sets up the fund and subscribes to ticks, orders and trades for one account. The first tick then
 * submits a single order at limit_price, and every trade callback, along with the end of replay,
 * reads the fund back to log it.
 */
using System.Collections.Generic;
using System.Globalization;
using CATSBTCSharp;

namespace Example
{
    // Buys `quantity` of `symbol` once, at `limit_price`, with a starting `fund`: the parameters of
    // params.csv in the data folder (cfgfilepath). It logs the fill and the fund.
    public class ExampleStrategy : CATSStrategy
    {
        private const string acct_type = "S0";
        private const string acct = "example";
        private string symbol;
        private uint quantity;
        private float limit_price;
        private bool ordered;

        /// <summary>
        /// Missing keys throw KeyNotFoundException, and bad numbers throw from Parse.
        /// InvariantCulture reads "10.5" the same on any machine locale.
        /// </summary>
        public override int init(Dictionary<string, string> param)
        {
            symbol = param["symbol"];
            quantity = uint.Parse(param["quantity"]);
            limit_price = float.Parse(param["limit_price"], CultureInfo.InvariantCulture);
            init_fund(double.Parse(param["fund"], CultureInfo.InvariantCulture), acct_type, acct);
            sub_ticks(symbol);
            sub_order(acct_type, acct);
            sub_trade(acct_type, acct);
            return 0;
        }

        public override void on_tick(TickStruct data)
        {
            if (ordered)
            {
                return;
            }
            // The flag is set before submit_order, so every later tick returns early and one order
            // is sent per run.
            ordered = true;
            OrderRequest req = new OrderRequest();
            req.acctType = acct_type;
            req.acct = acct;
            req.symbol = symbol;
            req.tradeSide = "1";
            req.priceType = "0";
            req.price = limit_price;
            req.qty = quantity;
            submit_order(req);
        }

        public override void on_trade(TradeData data)
        {
            Position pos;
            Fund fund;
            // Position and fund are read after the fill.
            get_position(symbol, out pos);
            get_fund(out fund);
            infolog(to_console, "fill: order " + data.orderNo + " " + data.symbol + " at " + data.time + ", position " +
                pos.currentQty + " at " + pos.costPrice + ", fund " + fund.currentBalance);
        }

        public override void on_replay_done()
        {
            Fund fund;
            get_fund(out fund);
            infolog(to_console, "replay done: fund " + fund.currentBalance);
        }
    }
}
