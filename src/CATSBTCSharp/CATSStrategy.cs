/*
 * Wraps a native backtesting and trading library so strategies can be written in C#. The DllImport
 * declarations expose its functions, and the structs mirror its memory layouts. A subclass
 * overrides the virtual on_* hooks. Constructing it stores the object in the static instance field
 * and registers static callbacks, through which the library drives init, session, market-data and
 * order events into that object. Orders and cancels carry a generated request id through the
 * library, so the caller's arg object comes back in on_entrust or on_cancel. Query helpers gather
 * rows, ticks, bars or positions into static buffers during a native call and return deep copies
 * of them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace CATSBTCSharp
{
    /// <summary>
    /// Base class for strategies. Every static callback below forwards to the single object held in
    /// instance, so only one strategy per process receives events.
    /// </summary>
    public class CATSStrategy
    {
        /// <summary>
        /// Every import in this class resolves its entry point from this one library name.
        /// </summary>
        private const string dllName = "catsbt_porter.dll";
        /// <summary>
        /// Set by the constructor, so the most recently constructed strategy receives all
        /// callbacks. Any callback arriving while this is still null would throw when it
        /// dereferences it.
        /// </summary>
        public static CATSStrategy instance = null;

        /// <summary>
        /// Reached only through run_bt, and only after the token check there. The int result is
        /// returned to the caller unchanged.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int run_backtest(string instance_id, string log_file_name, string cfg_file_path,
                            bool is_debug, int req_port, int sub_port, bool is_real_trading, bool need_ai_eval = false);

        /// <summary>
        /// The native side receives the delegates by position, so the argument order here must
        /// match the library's signature. The constructor passes the trade callback before the
        /// order callback, following this declaration.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern void register_callbacks(InitCB initcb, OnInitCB oinitcb,
            SessionStartCB sbegincb, SessionEndCB sendcb, ReplayDoneCB rdonecb,
            OnTickCB otickcb, OnTransCB otranscb, TradeUpdateCB otradecb,
            OrderUpdateCB oordercb, EntrustCB oentrustcb, CancelCB ocancelcb, OnBarCB obarcb = null);

        /// <summary>
        /// The last argument carries an unmanaged ANSI request-id string. The library hands it back
        /// as argPtr to on_entrust_cb, which looks up the caller's arg and frees the string.
        /// </summary>
        [DllImport(dllName, EntryPoint = "submit_order", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private static extern int submit_order_c(string acctType, string acct, string symbol, string tradeSide, string priceType,
            float price, uint qty, string orderParam, string clOrderNo, IntPtr arg);


        /// <summary>
        /// This and the following imports set neither CallingConvention nor CharSet, so the
        /// DllImport defaults apply to them, including ANSI marshaling of string arguments.
        /// </summary>
        [DllImport(dllName, EntryPoint = "cancel_order")]
        private static extern int cancel_order_c(string orderNo, string acctType, string acct, IntPtr arg);
        [DllImport(dllName, EntryPoint = "sub_ticks")]
        private static extern int sub_ticks_c(string symbol);
        [DllImport(dllName, EntryPoint = "unsub_ticks")]
        private static extern int unsub_ticks_c(string symbol);
        [DllImport(dllName, EntryPoint = "sub_transaction")]
        private static extern int sub_transaction_c(string symbol);
        [DllImport(dllName, EntryPoint = "unsub_transaction")]
        private static extern int unsub_transaction_c(string symbol);
        [DllImport(dllName, EntryPoint = "sub_bars")]
        private static extern int sub_bars_c(string symbol);
        [DllImport(dllName, EntryPoint = "unsub_bars")]
        private static extern int unsub_bars_c(string symbol);
        [DllImport(dllName, EntryPoint = "infolog")]
        private static extern void infolog_c(bool to_console, string info);
        [DllImport(dllName, EntryPoint = "warnlog")]
        private static extern void warnlog_c(bool to_console, string info);
        [DllImport(dllName, EntryPoint = "errorlog")]
        private static extern void errorlog_c(bool to_console, string info);
        [DllImport(dllName, EntryPoint = "get_YYYYMMDD")]
        private static extern uint get_YYYYMMDD_c();
        [DllImport(dllName, EntryPoint = "get_HHMMSSsss")]
        private static extern uint get_HHMMSSsss_c();
        /// <summary>
        /// The native side fills the struct passed by reference. Its Pack=1 layout must match the
        /// native definition byte for byte.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_commodity_info")]
        private static extern int get_commodity_info_c(string table_name, ref CommodityInfo info);
        /// <summary>
        /// Times are passed as hhmmss integers; for example, 93000 stands for 09:30:00. The
        /// cross-night flag defaults to false.
        /// </summary>
        [DllImport(dllName, EntryPoint = "set_start_end_time")]
        private static extern int set_start_end_time_c(int start_hhmmss, int end_hhmmss, bool is_cross_night = false);

        [DllImport(dllName, EntryPoint = "set_start_end_day")]
        private static extern int set_start_end_day_c(int start_day, int end_day);
        /// <summary>
        /// Both values are written through out parameters. The wrapper below passes them straight
        /// through to its own caller.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_start_end_day")]
        private static extern void get_start_end_day_c(out int start_day, out int end_day);
        [DllImport(dllName, EntryPoint = "sub_trade")]
        private static extern int sub_trade_c(string acct_type, string acct);

        [DllImport(dllName, EntryPoint = "sub_order")]
        private static extern int sub_order_c(string acct_type, string acct);

        [DllImport(dllName, EntryPoint = "init_fund")]
        private static extern int init_fund_c(double beginBalance, string acct_type, string acct);

        [DllImport(dllName, EntryPoint = "init_fund_and_fee")]
        private static extern int init_fund_and_fee_c(double begin_balance, double open_comn, double sell_comn, double min_comn,
            double open_tax, double sell_tax, string acct_type, string acct, string money_type = "0");

        [DllImport(dllName, EntryPoint = "get_fund")]
        private static extern int get_fund_c(ref Fund fund);

        [DllImport(dllName, EntryPoint = "init_position")]
        private static extern int init_position_c(string symbol, int qty, float cost, string acct_type, string acct, string longShort = "");

        [DllImport(dllName, EntryPoint = "get_position")]
        private static extern int get_position_c(string symbol, ref Position pos);
        /// <summary>
        /// Invokes the given delegate once per position. get_positions reads the collected results
        /// right after this returns, so it relies on every callback having finished by then.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_positions")]
        private static extern int get_positions_c(getPositionCB gpositioncb);

        [DllImport(dllName, EntryPoint = "set_debug")]
        private static extern void set_debug_c(bool isdebug);
        /// <summary>
        /// Rows are not returned directly. The library calls ltablecb once per row, and
        /// load_table_cb appends each row to the static dataTable.
        /// </summary>
        [DllImport(dllName, EntryPoint = "load_table")]
        private static extern int load_table_c(string tableName, string instruments, string startDate, string endDate, string fields, string cond, loadTableCB ltablecb,
            int datasource = 0);
        /// <summary>
        /// Writes a NUL-terminated JSON string into the caller-allocated buffer of bufferSize
        /// bytes. The wrapper treats a return of -100 as a buffer that was too small.
        /// </summary>
        [DllImport(dllName, EntryPoint = "load_table_to_json")]
        private static extern int load_table_to_json_c(IntPtr data, int bufferSize, string tableName, string instruments, string startDate, string endDate,
            string fields, string cond, int datasource = 0);

        [DllImport(dllName, EntryPoint = "set_log_data_flag")]
        private static extern void set_log_data_flag_c(int data_type, bool v);
        [DllImport(dllName, EntryPoint = "get_tick_slice")]
        private static extern int get_tick_slice_c(string symbol, int startDate, int startTime, int endDate, int endTime, getTickSliceCB cb);
        [DllImport(dllName, EntryPoint = "get_bar_slice")]
        private static extern int get_bar_slice_c(string symbol, int startDate, int startTime, int endDate, int endTime, getBarSliceCB cb);
        /// <summary>
        /// Writes the dominant contract code as a NUL-terminated string into the buffer at ptr,
        /// which the wrapper allocates and frees.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_dominant_future")]
        private static extern int get_dominant_future_c(string future_id_short, IntPtr ptr);
        [DllImport(dllName, EntryPoint = "get_future_contracts_data_field")]
        private static extern int get_future_contracts_data_field_c(string future_id_short, loadTableCB loadTableCb);


        [DllImport(dllName, EntryPoint = "get_instance_dir")]
        private static extern int get_instance_dir_c(IntPtr ptr);


        /// <summary>
        /// The init pointer is handed back unchanged to the timer callback on each tick. add_timer
        /// treats a positive return value as a valid timer id.
        /// </summary>
        [DllImport(dllName, EntryPoint = "add_timer")]
        private static extern int add_timer_c(int interval, bool immediately_callback, AddTimerCb cb, IntPtr init);
        [DllImport(dllName, EntryPoint = "cancel_timer")]
        private static extern int cancel_timer_c(int timerId);


        /// <summary>
        /// An instance field that blocks a second get_positions call from running while the shared
        /// static posDict is being filled.
        /// </summary>
        private bool isFetchingPosition = false;
        /// <summary>
        /// Passed as the to_console argument by every porter-internal log call and by the
        /// load_table_to_json error logs.
        /// </summary>
        public static bool to_console = true;
        /// <summary>
        /// Gates all "C# Porter:" trace messages sent through infolog_c_porter. set_debug sets it
        /// together with the native debug flag.
        /// </summary>
        public static bool log_porter = false;
        /// <summary>
        /// Adds per-tick and per-bar dumps to the porter trace. These only reach the log when
        /// log_porter is also true.
        /// </summary>
        public static bool log_tick = false;

        /// <summary>
        /// Increments the shared static counter and prefixes it; for example, a counter of 4 yields
        /// "reqId5". The counter is not reset when on_session_begin_cb clears requestIdToArg, so
        /// ids keep growing across sessions.
        /// </summary>
        public static string nextRequestId()
        {
            requestIdCounter++;
            return "reqId" + requestIdCounter;
        }

        /// <summary>
        /// Drops the message unless log_porter is true. Callers can therefore leave their trace
        /// calls in place without producing output when debugging is off.
        /// </summary>
        private static void infolog_c_porter(bool to_console, string info)
        {
            if (log_porter)
            {
                infolog_c(to_console, info);
            }
        }


        /// <summary>
        /// The numeric values arrive from native code in the status field of OrderUpdateDataC, so
        /// they must stay equal to the library's codes.
        /// </summary>
        public enum OrderUpdateStatus
        {
            NEW = 0,
            PARTIAL_FILLED = 1,
            FILLED = 2,
            PRARITAL_CANCELED = 3,
            CANCELED = 4,
            REJECTED = 5
        }
        /// <summary>
        /// Filled by get_commodity_info_c. Pack=1 removes padding between fields, and the enum
        /// field is marshaled as a 4-byte int.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct CommodityInfo
        {
            public int multiplier;
            public float ticksize;
            public int lotsize;
            public int minorderqty;
            public CommodityType commodity_type;
        };

        public enum CommodityType
        {
            ASHARESTOCK = 0,
            ASHAREINDEXFUTURE = 1
        }

        /// <summary>
        /// Received by value in on_tick_cb and get_tick_slice_cb. The fixed-size strings and the
        /// 10-element depth arrays are inline buffers, so field order and every SizeConst must
        /// match the native struct. [Serializable] allows Clone to deep-copy lists of ticks.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TickStruct
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]
            public string exchg;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string stock_name;
            public float price;
            public float open;
            public float high;
            public float low;
            public float settle_price;
            public float upper_limit;
            public float lower_limit;
            public ulong total_volume;
            public ulong volume;
            public double total_turnover;
            public double turn_over;
            public Int64 open_interest;
            public uint diff_interest;
            public uint trading_date;
            public uint action_date;
            public uint action_time;
            public float pre_close;
            public float pre_settle;
            public Int64 pre_interest;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public float[] bid_prices;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public float[] ask_prices;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public uint[] bid_qty;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public uint[] ask_qty;
            public int stop_mark;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string future_code;
            public int ncjbs;
            public float close_price;
            public float pe_ratio1;
            public float pe_ratio2;
            public float cur_delta;
            public float pre_delta;
            public int yieldToMaturity;
            public float IOPV;
            public float accer;
            public float weighted_avg_bid_price;
            public float weighted_avg_ask_price;

            /// <summary>
            /// Prints only level 0 of the four depth arrays and omits the fields after
            /// pre_interest. It is used by on_tick_cb when log_tick is on.
            /// </summary>
            public string toString()
            {
                return "code=" + code + ",price=" + price + ",open=" + open + ",high=" + high + ",low=" + low + ",settle_price=" + settle_price + ",upper_limit=" +
                     upper_limit + ",lower_limit=" + lower_limit + ",total_volume=" + total_volume + ",volume=" + volume + ",total_turnover=" + total_turnover + ",turn_over=" + turn_over +
                     ",open_interest=" + open_interest + ",diff_interest=" + diff_interest + ",trading_date=" + trading_date + ",action_date=" + action_date +
                     ",action_time=" + action_time + ",pre_close=" + pre_close + ",pre_settle=" + pre_settle + ",pre_interest=" + pre_interest +
                     ",bid_prices[0]=" + bid_prices[0] + ",ask_prices[0]=" + ask_prices[0] + ",bid_qty[0]=" + bid_qty[0] + ",ask_qty[0]=" + ask_qty[0];
            }
        };

        /// <summary>
        /// Per-trade market data delivered to on_trans_cb. All strings are fixed-size inline
        /// buffers, so their sizes and order follow the native layout.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TransStruct
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string function_code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string order_kind;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string bs_flag;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string datetime;
            public uint trading_date;
            public uint date;
            public uint time;
            public double trade_price;
            public uint trade_volume;
            public uint ask_order;
            public uint bid_order;

            public string toString()
            {
                return "code=" + code + ",date=" + date + ",time=" + time + ",trade_price=" + trade_price + ",trade_volume=" + trade_volume + ",ask_order=" + ask_order + ",bid_order=" + bid_order +
                    ",function_code=" + function_code + ",order_kind=" +order_kind+",bs_flag=" + bs_flag;
            }
        };

        /// <summary>
        /// Bar data delivered to on_bar_cb and get_bar_slice_cb. It follows the same inline-layout
        /// rules as TickStruct, and [Serializable] lets get_bar_slice deep-copy the collected list.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BarStruct
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string code;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string name;
            public uint date;
            public uint time;
            public float open;
            public float high;
            public float low;
            public float close;
            public float pre_close;
            public double turover;
            public ulong volume;
            public ulong match_items;
            public float interest;
            public float settle;
            public ulong hold;
            public ulong add;

            public string toString()
            {
                return "code=" + code + ",name=" + name + ",date=" + date + ",time=" + time + ",open=" + open + ",high=" + high + ",low=" + low + ",close=" + close +
                    ",pre_close=" + pre_close + ",turover=" + turover + ",volume=" + volume + ",match_items=" + match_items + ",interest=" + interest +
                    ",settle=" + settle + ",hold=" + hold + ",add=" + add;
            }
        };

        /// <summary>
        /// Managed order description. submit_order passes its fields individually to
        /// submit_order_c, so this struct itself is never marshaled.
        /// </summary>
        public struct OrderRequest
        {
            public string acctType;
            public string acct;
            public string symbol;
            public string tradeSide;
            public string priceType;
            public float price;
            public uint qty;
            public string orderParam;
            public string clOrderNo;

            /// <summary>
            /// Copies each string into newly allocated unmanaged ANSI memory. The returned struct
            /// therefore owns seven HGlobal blocks, which the caller must release with
            /// Marshal.FreeHGlobal, because nothing in this class frees them.
            /// </summary>
            public OrderRequestC ToOrderRequestC()
            {
                OrderRequestC orderReqC = new OrderRequestC();
                orderReqC.acctType = Marshal.StringToHGlobalAnsi(acctType);
                orderReqC.acct = Marshal.StringToHGlobalAnsi(acct);
                orderReqC.symbol = Marshal.StringToHGlobalAnsi(symbol);
                orderReqC.tradeSide = Marshal.StringToHGlobalAnsi(tradeSide);
                orderReqC.priceType = Marshal.StringToHGlobalAnsi(priceType);
                orderReqC.price = price;
                orderReqC.qty = qty;
                orderReqC.orderParam = Marshal.StringToHGlobalAnsi(orderParam);
                orderReqC.clOrderNo = Marshal.StringToHGlobalAnsi(clOrderNo);
                return orderReqC;
            }

            public string toString()
            {
                return "acctType=" + acctType + ",acct=" + acct + ",symbol=" + symbol + ",tradeSide=" + tradeSide + ",priceType=" + priceType +
                    ",price=" + price + ",qty=" + qty + ",orderParam=" + orderParam + ",clOrderNo=" + clOrderNo;
            }
        }

        /// <summary>
        /// Pointer-based mirror of OrderRequest with Pack=1. Each IntPtr field points at an
        /// unmanaged ANSI string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct OrderRequestC
        {
            public IntPtr acctType;
            public IntPtr acct;
            public IntPtr symbol;
            public IntPtr tradeSide;
            public IntPtr priceType;
            public float price;
            public uint qty;
            public IntPtr orderParam;
            public IntPtr clOrderNo;
        }

        /// <summary>
        /// Received by value in on_order_cb. It has no StructLayout attribute, so the C# default of
        /// sequential layout with default packing applies. The strings are raw pointers that
        /// OrderUpdateData converts.
        /// </summary>
        public struct OrderUpdateDataC
        {
            public IntPtr acctType;
            public IntPtr acct;
            public IntPtr catsAcct;
            public IntPtr symbol;
            public int orderQty;
            public float orderPrice;
            public IntPtr tradeSide;
            public IntPtr orderType;
            public IntPtr orderParam;
            public IntPtr orderNo;
            public IntPtr corrType;
            public IntPtr corrID;
            public int filledQty;
            public float avgPrice;
            public int cancelQty;
            public IntPtr lastTime;
            public OrderUpdateStatus status;
            public IntPtr orderTime;
            public IntPtr orderDate;
            public IntPtr text;
            public IntPtr remarks;
            public IntPtr clOrderNo;
            public bool isHistPub;
            public bool isHistPubFinished;
            public IntPtr histPubErrCode;
            public IntPtr subReqId;
            public Int64 localTs;
        }

        /// <summary>
        /// Received by value in on_trade_cb and converted by the TradeData constructor. It uses the
        /// same default sequential layout as OrderUpdateDataC.
        /// </summary>
        public struct TradeDataC
        {
            public IntPtr acctType;
            public IntPtr acct;
            public IntPtr symbol;
            public IntPtr tradeSide;
            public IntPtr orderNo;
            public IntPtr tradeNo;
            public int quantity;
            public float price;
            public IntPtr time;
            public IntPtr tradeType;
            public double balance;
            public bool isHistPub;
            public bool isHistPubFinished;
            public IntPtr histPubErrCode;
            public IntPtr subReqId;
            public Int64 localTs;
        }

        /// <summary>
        /// Managed copy of an order update handed to on_order. All strings are copied out of native
        /// memory during construction, so it does not depend on native pointers afterwards.
        /// </summary>
        public struct OrderUpdateData
        {
            /// <summary>
            /// account type(IB/DS/HW/DB/ZHB/HTB...)
            /// </summary>
            public string acctType;
            /// <summary>
            /// Counter account
            /// </summary>
            public string acct;
            /// <summary>
            /// CATS subaccount
            /// </summary>
            public string catsAcct;
            /// <summary>
            /// The name of variety
            /// </summary>
            public string symbol;
            /// <summary>
            /// trading quantity
            /// </summary>
            public int orderQty;
            /// <summary>
            /// price
            /// </summary>
            public float orderPrice;
            /// <summary>
            /// long short tag
            /// </summary>
            public string tradeSide;
            /// <summary>
            /// order type
            /// </summary>
            public string orderType;
            /// <summary>
            /// entrust Param
            /// </summary>
            public string orderParam;
            /// <summary>
            /// entrust serial number
            /// </summary>
            public string orderNo;
            /// <summary>
            /// associated order type
            /// </summary>
            public string corrType;
            /// <summary>
            /// association order number
            /// </summary>
            public string corrID;
            /// <summary>
            /// traded quantity
            /// </summary>
            public int filledQty;
            /// <summary>
            /// average price
            /// </summary>
            public float avgPrice;
            /// <summary>
            /// cancel-calling quantity
            /// </summary>
            public int cancelQty;
            /// <summary>
            /// latest update time
            /// </summary>
            public string lastTime;
            /// <summary>
            /// order status
            /// </summary>
            public OrderUpdateStatus status;
            /// <summary>
            /// order time
            /// </summary>
            public string orderTime;
            /// <summary>
            /// order date
            /// </summary>
            public string orderDate;
            /// <summary>
            /// text
            /// </summary>
            public string text;
            /// <summary>
            /// extra
            /// </summary>
            public string remarks;
            /// <summary>
            /// These fields have no native meaning documented here; the constructor copies them
            /// from OrderUpdateDataC like the rest.
            /// </summary>
            public string clOrderNo;
            public bool isHistPub;                
            public bool isHistPubFinished;              
            public string histPubErrCode;           
            public string subReqId;                   
            public Int64 localTs;                     //本地时间戳  

            /// <summary>
            /// Every string pointer is tested for IntPtr.Zero, and a null pointer becomes "" rather
            /// than null. Numeric fields, the status and the flags are copied as they are.
            /// </summary>
            public OrderUpdateData(OrderUpdateDataC data)
            {
                acctType = data.acctType == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.acctType);
                acct = data.acct == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.acct);
                catsAcct = data.catsAcct == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.catsAcct);
                symbol = data.symbol == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.symbol);
                orderQty = data.orderQty;
                orderPrice = data.orderPrice;
                tradeSide = data.tradeSide == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.tradeSide);
                orderType = data.orderType == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderType);
                orderParam = data.orderParam == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderParam);
                orderNo = data.orderNo == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderNo);
                corrType = data.corrType == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.corrType);
                corrID = data.corrID == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.corrID);
                filledQty = data.filledQty;
                avgPrice = data.avgPrice;
                cancelQty = data.cancelQty;
                lastTime = data.lastTime == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.lastTime);
                status = data.status;
                orderTime = data.orderTime == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderTime);
                orderDate = data.orderDate == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderDate);
                text = data.text == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.text);
                remarks = data.remarks == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.remarks);
                clOrderNo = data.clOrderNo == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.clOrderNo);
                isHistPub = data.isHistPub;
                isHistPubFinished = data.isHistPubFinished;
                histPubErrCode = data.histPubErrCode == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.histPubErrCode);
                subReqId = data.subReqId == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.subReqId);
                localTs = data.localTs;
            }
        }
        /// <summary>
        /// Managed copy of a trade report handed to on_trade, built from TradeDataC by the
        /// constructor below.
        /// </summary>
        public struct TradeData
        {
            public string acctType;
            public string acct;
            public string symbol;
            public string tradeSide;
            public string orderNo;
            public string tradeNo;
            public int quantity;
            public float price;
            public string time;
            public string tradeType;
            public double balance;
            public bool isHistPub;
            public bool isHistPubFinished;
            public string histPubErrCode;
            public string subReqId;
            public Int64 localTs;

            /// <summary>
            /// As in OrderUpdateData, each null string pointer maps to "" and numeric fields are
            /// copied directly.
            /// </summary>
            public TradeData(TradeDataC data)
            {
                acctType = data.acctType == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.acctType);
                acct = data.acct == IntPtr.Zero ? "" :  Marshal.PtrToStringAnsi(data.acct);
                symbol = data.symbol == IntPtr.Zero ? "" :  Marshal.PtrToStringAnsi(data.symbol);
                tradeSide = data.tradeSide == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.tradeSide);
                orderNo = data.orderNo == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.orderNo);
                tradeNo = data.tradeNo == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.tradeNo);
                quantity = data.quantity;
                price = data.price;
                time = data.time == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.time);
                tradeType = data.tradeType == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.tradeType);
                balance = data.balance;
                isHistPub = data.isHistPub;
                isHistPubFinished = data.isHistPubFinished;
                histPubErrCode = data.histPubErrCode == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.histPubErrCode);
                subReqId = data.subReqId == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(data.subReqId);
                localTs = data.localTs;
            }
        }

        /// <summary>
        /// Filled by get_fund_c through a reference. With Pack=1, moneyType and fundAcct are inline
        /// character buffers of 2 and 32 bytes that sit between the double fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Fund
        {
            public double currentBalance;
            public double enabledBalance;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string moneyType;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string fundAcct;
            public double beginBalance;
            public double fetchBalance;
            public double frozenBalance;
            public double unfrozenBalace;
            public double deposit;
            public double withdraw;
            public double frozenMargin;
            public double frozenCash;
            public double currMargin;
            public double closeProfit;
            public double positionProfit;
            public double preBalance;
            public double preMargin;
            public double preDeposit;
            public double preCredit;
            public double preMortgage;
            public double mortgage;
            public double credit;
            public double frozenCommission;
            public double commission;
            public double dynamicEquity;
            public double optionCloseProfile;
            public double enableBailBalance;
            public double usedBailBalance;
            public double usedPurBalance;
            public double enablePurBalace;
            public double netBuyAmount;
            public double totalProfit;
            public double totalDynprofit;
            public double totalFees;
        }

        /// <summary>
        /// Used by get_position_c and by the per-position callback of get_positions_c.
        /// [Serializable] lets Clone deep-copy the dictionary that get_positions returns.
        /// </summary>
        [Serializable]
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Position
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string symbol;
            public int currentQty;
            public int enabledQty;
            public float incomeBalance;
            public float costPrice;
            public float lastPrice;
            public float marketValue;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string stockName;
            public int frozenQty;
            public int unfrozenQty;
            public int beginQty;
            public int realBuyQty;
            public int realSellQty;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string direction;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string positionDate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 2)]
            public string hedgeFlag;
            public int ydPosition;
            public int longFrozen;
            public int shortFrozen;
            public float useMargin;
            public float positionCost;
            public float positionProfit;
            public float closeProfit;
            public int openVolume;
            public float openAmount;
            public int closeVolume;
            public float closeAmount;
            public int todayPosition;
            public float closeProfitByDate;
            public float closeProfitByTrade;
            public int currentQtyCache_C;
            public int enabledQtyCache_C;
            public int todayPositionCache_C;
            public int currentQtyCache_S;
            public int enabledQtyCache_S;
            public int todayPositionCache_S;
            public float holdQty;
            public float realOpenQty;
            public float realDropQty;
            public float entrustDropQty;
            public float openAvgPrice;
            public float buyAvgQty;
            public float avgIncomeBalance;
            public float exerciseIncome;
            public float dutyUsedBail;
        }

        /// <summary>
        /// One parameter entry in the array that init_cb walks. With Pack=1 on a 64-bit process its
        /// size is 8 + 8 + 4 = 20 bytes, which sets the stride used there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataFieldC
        {
            public IntPtr name;
            public IntPtr value;
            public DataFieldType type;
        }

        /// <summary>
        /// Type tags for table columns and parameters. load_table_cb casts a parsed integer to this
        /// enum.
        /// </summary>
        public enum DataFieldType
        {
            DFT_None = 0,
            DFT_Int8 = 1,
            DFT_Int16 = 2,
            DFT_Int32 = 3,
            DFT_Int64 = 4,
            DFT_Float32 = 5,
            DFT_Float64 = 6,
            DFT_Ptr = 7,
            DFT_Str = 8,
            DFT_Object = 9
        }

        /// <summary>
        /// Each delegate signature must match the native callback it stands for, because the
        /// marshaler builds the function pointer from it.
        /// </summary>
        public delegate int InitCB(IntPtr data, int nLen);
        public delegate int OnInitCB();
        public delegate int SessionStartCB(int date);
        public delegate int SessionEndCB(int date);
        public delegate void ReplayDoneCB();
        public delegate void OnTickCB(TickStruct data);
        public delegate void OnTransCB(TransStruct data);
        public delegate void OnBarCB(BarStruct data);
        public delegate void TradeUpdateCB(TradeDataC data);
        public delegate void OrderUpdateCB(OrderUpdateDataC data);
        /// <summary>
        /// arg is the request-id string that submit_order or cancel_order allocated, not the
        /// caller's object; on_entrust_cb and on_cancel_cb turn it back into that object.
        /// </summary>
        public delegate void EntrustCB(IntPtr orderNo, bool bSuccess, IntPtr message, IntPtr arg);
        public delegate void CancelCB(IntPtr orderNo, bool bSuccess, IntPtr message, IntPtr arg);
        public delegate void getPositionCB(Position pos);
        public delegate void getTickSliceCB(TickStruct tick);
        public delegate void getBarSliceCB(BarStruct bar);
        public delegate void AddTimerCb(IntPtr init);

        /// <summary>
        /// Static fields keep these delegates reachable for the whole process. The native side
        /// stores only function pointers, and a collected delegate would leave those pointers
        /// invalid.
        /// </summary>
        private static InitCB initcb = new InitCB(init_cb);
        private static OnInitCB oinitcb = new OnInitCB(on_init_cb);
        private static SessionStartCB sbegincb = new SessionStartCB(on_session_begin_cb);
        private static SessionEndCB sendcb = new SessionEndCB(on_session_end_cb);
        private static ReplayDoneCB rdonecb = new ReplayDoneCB(on_replay_done_cb);
        private static OnTickCB otickcb = new OnTickCB(on_tick_cb);
        private static OnTransCB otranscb = new OnTransCB(on_trans_cb);
        private static OnBarCB obarcb = new OnBarCB(on_bar_cb);
        private static OrderUpdateCB oordercb = new OrderUpdateCB(on_order_cb);
        private static TradeUpdateCB otradecb = new TradeUpdateCB(on_trade_cb);
        private static EntrustCB oentrustcb = new EntrustCB(on_entrust_cb);
        private static CancelCB ocancelcb = new CancelCB(on_cancel_cb);

        /// <summary>
        /// Registration happens on every construction, and each new instance replaces the previous
        /// one as the callback target.
        /// </summary>
        public CATSStrategy()
        {
            instance = this;
            register_callbacks(initcb, oinitcb, sbegincb, sendcb, rdonecb, otickcb, otranscb, otradecb, oordercb, oentrustcb, ocancelcb,obarcb);
        }

        /// <summary>
        /// Compares token against a fixed string. On a mismatch it prints a message and returns -1
        /// without touching the library. Otherwise it returns run_backtest's result.
        /// </summary>
        public int run_bt(string token, string instance_id, string log_file_name, string cfg_file_path, bool is_debug,
            int req_port, int sub_port, bool is_real_trading, bool need_ai_eval = false)
        {
            if(token!= "12qwsLKJIaff345a!@#,aiia;34DEGAadf")
            {
                Console.WriteLine("can not run strategy from programs other than CATSBTCSharpRunner.");
                return -1;
            }
            else
            {
                return run_backtest(instance_id, log_file_name, cfg_file_path, is_debug, req_port, sub_port, is_real_trading, need_ai_eval);
            }
           
        }
        /// <summary>
        /// Receives the name/value pairs decoded by init_cb. Its return value goes back to the
        /// library as init_cb's result.
        /// </summary>
        public virtual int init(Dictionary<string,string> param)
        {
            return 0;
        }

        public virtual int on_init()
        {
            return 0;
        }

        public virtual int on_session_begin(int date)
        {
            return 0;
        }

        public virtual int on_session_end(int date)
        {
            return 0;
        }

        /// <summary>
        /// Called for each subscribed tick, after the optional porter trace in on_tick_cb.
        /// </summary>
        public virtual void on_tick(TickStruct data)
        {
        }

        public virtual void on_transaction(TransStruct data)
        {
        }

        public virtual void on_bar(BarStruct data)
        {
        }

        /// <summary>
        /// arg is whatever object was passed to submit_order or cancel_order, or null when no
        /// stored entry matches the returned request id.
        /// </summary>
        public virtual void on_entrust(string orderNo, bool bSuccess, string message, object arg = null) { }
        public virtual void on_cancel(string orderNo, bool bSuccess, string message, object arg = null) { }

        /// <summary>
        /// Trade and order updates arrive already converted into managed structs with non-null
        /// strings.
        /// </summary>
        public virtual void on_trade(TradeData data) { }
        public virtual void on_order(OrderUpdateData data) { }

        public virtual void on_replay_done() { }


        //由porter的主线程调用
        private static int init_cb(IntPtr p, int nLen)
        {
            // p points at nLen contiguous DataFieldC records. Each record is read at offset i
            // times the record size; for example, with 20-byte records the third one starts at p +
            // 40. Null name or value pointers become "". A repeated name makes Dictionary.Add
            // throw.
            infolog_c_porter(to_console, "C# Porter:init_cb");
            Dictionary<string, string> param = new Dictionary<string, string>();
            int nSize = Marshal.SizeOf(typeof(DataFieldC));
            for (int i = 0; i < nLen; i++)
            {
                IntPtr nodePtr = new IntPtr(p.ToInt64()+i*nSize);
                DataFieldC n = (DataFieldC)Marshal.PtrToStructure(nodePtr, typeof(DataFieldC));
                string  name = IntPtrToString(n.name);
                string value = IntPtrToString(n.value);
                param.Add(name, value);
            }
            return instance.init(param);
        }

        private static int on_init_cb()
        {
            infolog_c_porter(to_console, "C# Porter:on_init_cb");
            return instance.on_init();
        }

        /// <summary>
        /// Maps each generated request id to the caller's arg. Entries are added by submit_order
        /// and cancel_order and are only removed by the clear at each session start.
        /// </summary>
        private static Dictionary<string, object> requestIdToArg = new Dictionary<string, object>();

        private static int requestIdCounter = 0;
        /// <summary>
        /// Clearing the map here means an entrust or cancel reply that arrives in a later session
        /// finds no entry and delivers a null arg.
        /// </summary>
        private static int on_session_begin_cb(int date)
        {
            infolog_c_porter(to_console, "C# Porter:on_session_begin:date=" + date);
            requestIdToArg.Clear();
            return instance.on_session_begin(date);
        }

        private static int on_session_end_cb(int date)
        {
            infolog_c_porter(to_console, "C# Porter:on_session_end:date=" + date);
            return instance.on_session_end(date);
        }

        private static void on_replay_done_cb()
        {
            infolog_c_porter(to_console, "C# Porter:on_replay_done");
            instance.on_replay_done();
        }
        /// <summary>
        /// Converts the pointer-based struct into OrderUpdateData before calling the override, so
        /// the override never handles raw pointers.
        /// </summary>
        private static void on_order_cb(OrderUpdateDataC datac)
        {
            infolog_c_porter(to_console, "C# Porter:on_order_cb");
            OrderUpdateData data = new OrderUpdateData(datac);
            instance.on_order(data);
        }

        private static void on_trade_cb(TradeDataC datac)
        {
            infolog_c_porter(to_console, "C# Porter:on_trade_cb");
            TradeData data = new TradeData(datac);
            instance.on_trade(data);
        }

        /// <summary>
        /// The tick is formatted only when log_tick is true. The text reaches the log only if
        /// log_porter is also true, because infolog_c_porter checks that flag.
        /// </summary>
        private static void on_tick_cb(TickStruct data)
        {
            if (log_tick)
                infolog_c_porter(to_console, "C# Porter:on_tick_cb:" + data.toString());
            instance.on_tick(data);
        }

        private static void on_bar_cb(BarStruct data)
        {
            if (log_tick)
                infolog_c_porter(to_console, "C# Porter:on_bar_cb:" + data.toString());
            instance.on_bar(data);
        }

        /// <summary>
        /// Unlike ticks and bars, this trace message is not gated by log_tick and carries no trade
        /// details.
        /// </summary>
        private static void on_trans_cb(TransStruct data)
        {
            infolog_c_porter(to_console, "C# Porter:on_trans_cb");
            instance.on_transaction(data);
        }

        private static void on_entrust_cb(IntPtr orderNoPtr, bool bSuccess, IntPtr messagePtr, IntPtr argPtr)
        {
            infolog_c_porter(to_console, "C# Porter:on_entrust_cb");
            string orderNo = orderNoPtr == IntPtr.Zero?"":Marshal.PtrToStringAnsi(orderNoPtr);
            string message = messagePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(messagePtr);
            string requestId = argPtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(argPtr);
            Object arg = null;
            // The id string is read from argPtr before FreeHGlobal runs below. An unknown or empty
            // id leaves arg null, and the stored entry remains in the map after the lookup.
            if (requestIdToArg.ContainsKey(requestId))
            {
                arg = requestIdToArg[requestId];
            }
            instance.on_entrust(orderNo, bSuccess, message, arg);
            Marshal.FreeHGlobal(argPtr);  //释放request id字符串空间
        }

        /// <summary>
        /// Mirrors on_entrust_cb: it copies the strings, looks up the caller's arg by request id,
        /// calls on_cancel, and then frees the id string allocated in cancel_order.
        /// </summary>
        private static void on_cancel_cb(IntPtr orderNoPtr, bool bSuccess, IntPtr messagePtr, IntPtr argPtr)
        {
            infolog_c_porter(to_console, "C# Porter:on_cancel_cb");
            string orderNo = orderNoPtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(orderNoPtr);
            string message = messagePtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(messagePtr);
            string requestId = argPtr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(argPtr);
            Object arg = null;
            if (requestIdToArg.ContainsKey(requestId))
            {
                arg = requestIdToArg[requestId];
            }
            instance.on_cancel(orderNo, bSuccess, message, arg);
            Marshal.FreeHGlobal(argPtr);  //释放request id字符串空间
        }

        /// <summary>
        /// Converts a NUL-terminated ANSI pointer into a string, mapping IntPtr.Zero to "" so
        /// callers never receive null from it.
        /// </summary>
        public static string IntPtrToString(IntPtr ptr)
        {
            return ptr == IntPtr.Zero ? "" : Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Allocates unmanaged memory. The returned pointer must eventually be passed to
        /// Marshal.FreeHGlobal, which for request ids happens in the entrust and cancel callbacks.
        /// </summary>
        public static IntPtr stringToIntPtr(string str)
        {
            return Marshal.StringToHGlobalAnsi(str);
        }
        /// <summary>
        /// submit_order wrapper
        /// </summary>
        /// <param name="arg">用于on_entrust和on_cancel的结果返回</param>
        public int submit_order(OrderRequest req, object arg=null)
        {
            infolog_c_porter(to_console, "C# Porter:submit_order:"+req.toString());
            // Steps in order: create a fresh id, copy it into unmanaged memory, record arg under
            // that id, and send the order. The map entry must exist before the native call, so
            // that a reply arriving during the call can still find it.
            string requestId = nextRequestId();
            IntPtr intPtr = stringToIntPtr(requestId);
            requestIdToArg[requestId] = arg;
            return submit_order_c(req.acctType,
                                    req.acct,
                                    req.symbol,
                                    req.tradeSide,
                                    req.priceType,
                                    req.price,
                                    req.qty,
                                    req.orderParam,
                                    req.clOrderNo,
                                    intPtr);
        }

        /// <summary>
        /// Follows the same request-id pattern as submit_order, so on_cancel later receives this
        /// arg.
        /// </summary>
        public int cancel_order(string orderNo, string acctType, string acct, object arg = null)
        {
            infolog_c_porter(to_console, "C# Porter:cancel_order:orderNo="+orderNo);
            string requestId = nextRequestId();
            IntPtr intPtr = stringToIntPtr(requestId);
            requestIdToArg[requestId] = arg;
            return cancel_order_c(orderNo, acctType, acct, intPtr);
        }


        /// <summary>
        /// After a successful subscription, ticks for the symbol arrive through on_tick_cb and
        /// on_tick.
        /// </summary>
        public int sub_ticks(string symbol)
        {
            return sub_ticks_c(symbol);
        }


        public int unsub_ticks(string symbol)
        {
            return unsub_ticks_c(symbol);
        }


        public int sub_transaction(string symbol)
        {
            return sub_transaction_c(symbol);
        }


        public int unsub_transaction(string symbol)
        {
            return unsub_transaction_c(symbol);
        }


        /// <summary>
        /// After a successful subscription, bars arrive through on_bar_cb and on_bar.
        /// </summary>
        public int sub_bars(string symbol)
        {
            return sub_bars_c(symbol);
        }


        public int unsub_bars(string symbol)
        {
            return unsub_bars_c(symbol);
        }


        /// <summary>
        /// Returns the library's current date packed as a YYYYMMDD integer.
        /// </summary>
        public uint get_YYYYMMDD()
        {
            return get_YYYYMMDD_c();
        }


        /// <summary>
        /// Returns the library's current time packed as HHMMSS followed by milliseconds; for
        /// example, 93015250 stands for 09:30:15.250.
        /// </summary>
        public uint get_HHMMSSsss()
        {
            return get_HHMMSSsss_c();
        }


        /// <summary>
        /// This logging is not gated by log_porter, unlike infolog_c_porter, so the message always
        /// goes to the native log.
        /// </summary>
        public void infolog(bool to_console, string info)
        {
            infolog_c(to_console, info);
        }


        public void warnlog(bool to_console, string info)
        {
            warnlog_c(to_console, info);
        }

        public void errorlog(bool to_console, string info)
        {
            errorlog_c(to_console, info);
        }


        /// <summary>
        /// Also sets log_porter, so turning debug on enables every "C# Porter:" trace message in
        /// this class.
        /// </summary>
        public void set_debug(bool is_debug)
        {
            log_porter = is_debug;
            set_debug_c(is_debug);
        }


        public void set_log_data_flag(int data_type, bool v)
        {
            set_log_data_flag_c(data_type, v);
        }


        /// <summary>
        /// Fills a fresh struct through a reference and hands it out as an out parameter. When the
        /// call fails, info still holds whatever the native side left in it, possibly all defaults.
        /// </summary>
        public int get_commodity_info(string table_name, out CommodityInfo info)
        {
            CommodityInfo commodity_info = new CommodityInfo();
            int ret = get_commodity_info_c(table_name, ref commodity_info);
            info = commodity_info;
            return ret;
        }

        /// <summary>
        /// For example, set_start_end_time(93000, 150000) passes 09:30:00 and 15:00:00 as hhmmss
        /// integers.
        /// </summary>
        public int set_start_end_time(int start_hhmmss, int end_hhmmss, bool is_cross_night=false)
        {
            return set_start_end_time_c(start_hhmmss, end_hhmmss, is_cross_night);
        }


        public int set_start_end_day(int start_day, int end_day)
        {
            return set_start_end_day_c(start_day, end_day);
        }


        public void get_start_end_day(out int start_day, out int end_day)
        {
            get_start_end_day_c(out start_day, out end_day);
        }


        /// <summary>
        /// Once subscribed, trades for the account arrive through on_trade_cb and on_trade.
        /// </summary>
        public int sub_trade(string acct_type, string acct)
        {
            return sub_trade_c(acct_type, acct);
        }


        /// <summary>
        /// Once subscribed, order updates for the account arrive through on_order_cb and on_order.
        /// </summary>
        public int sub_order(string acct_type, string acct)
        {
            return sub_order_c(acct_type, acct);
        }


        public int init_fund(double begin_balance, string acct_type, string acct)
        {
            return init_fund_c(begin_balance, acct_type, acct);
        }

        /// <summary>
        /// This overload also sets commission and tax rates by calling init_fund_and_fee instead of
        /// init_fund. money_type defaults to "0".
        /// </summary>
        public int init_fund(double begin_balance, double open_comn, double sell_comn, double min_comn,
            double open_tax, double sell_tax, string acct_type, string acct, string money_type="0")
        {
            return init_fund_and_fee_c(begin_balance, open_comn, sell_comn,
                                min_comn, open_tax, sell_tax, acct_type, acct, money_type);
        }

        /// <summary>
        /// Uses the same pattern as get_commodity_info: a default Fund is filled through a
        /// reference and returned through out, and the native return code is passed back.
        /// </summary>
        public int get_fund(out Fund fund)
        {
            Fund d_fund = new Fund();
            int ret = get_fund_c(ref d_fund);
            fund = d_fund;
            return ret;
        }


        /// <summary>
        /// The account type and account default to "" here, and shortLong is forwarded as the
        /// longShort argument.
        /// </summary>
        public int init_position(string symbol, int qty, float cost, string acct_type="", string acct="", string shortLong = "")
        {
            return init_position_c(symbol, qty, cost, acct_type, acct, shortLong);
        }


        public int get_position(string symbol, out Position pos)
        {
            Position d_pos = new Position();
            int ret = get_position_c(symbol, ref d_pos);
            pos = d_pos;
            return ret;
        }


        /// <summary>
        /// Called by the library once per position. Entries with an empty symbol are skipped, and a
        /// repeated symbol overwrites the earlier entry.
        /// </summary>
        private static void get_position_cb(Position pos)
        {
            if(posDict != null && pos.symbol.Length > 0)
            {
                posDict[pos.symbol] = pos;
            }

        }

        /// <summary>
        /// A shared buffer that get_positions clears before each fetch and copies out afterwards.
        /// </summary>
        private static Dictionary<string, Position> posDict = new Dictionary<string, Position>();
        private static getPositionCB gpositioncb = new getPositionCB(get_position_cb);

        /// <summary>
        /// Returns -1 with null positions if a fetch is already running on this instance. Otherwise
        /// it clears the buffer, lets the native call fill it through get_position_cb, and returns
        /// a serialized deep copy, so later fetches cannot change the result. The native return
        /// code is ignored, and 0 is always returned on this path.
        /// </summary>
        public int get_positions(out Dictionary<string, Position> positions)
        {
            if(isFetchingPosition)
            {
                positions = null;
                return -1;
            }
            isFetchingPosition = true;
            posDict.Clear();
            get_positions_c(gpositioncb);
            positions = Clone<string,Position>(posDict);
            isFetchingPosition = false;
            return 0;
        }

        //表头信息，各个列名的枚举值
        [Serializable]

        public class DataField
        {
            public string name;
            public string value;
            /// <summary>
            /// Holds the DataFieldType value parsed in load_table_cb; load_future_contracts_cb
            /// leaves it at DFT_None.
            /// </summary>
            public DataFieldType type;
        }

        //表格一行的数据，及列名和值的映射关系
        [Serializable]
        public class DataRow
        {
            /// <summary>
            /// Each callback sets this to the number of fields actually added, rather than to the
            /// constructor argument of 0.
            /// </summary>
            public int ncol;
            public List<DataField> fields;
            public DataRow(int nCol)
            {
                ncol = nCol;
                fields = new List<DataField>();
            }
        }
        //用于存储加载的数据表
        [Serializable]
        public class DataTable
        {
            /// <summary>
            /// load_table fills nrow and ncol after the native call. ncol is taken from the first
            /// row only.
            /// </summary>
            public int nrow;
            public int ncol;
            public List<DataRow> rows;
            public DataTable(int nRow, int nCol)
            {
                nrow = nRow;
                ncol = nCol;
                rows = new List<DataRow>();
            }
        }

        /// <summary>
        /// The callbacks read three entries per column (name, value, type), so a row of nLen
        /// columns uses indices 0 to 3*nLen-1 of p.
        /// </summary>
        public delegate void loadTableCB(
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1, SizeConst = 1000)] IntPtr[] p, int nLen);

        /// <summary>
        /// Shared by load_table and get_future_contracts. load_table clears its rows, while
        /// get_future_contracts replaces the whole object.
        /// </summary>
        private static DataTable dataTable = new DataTable(0, 0);

        /// <summary>
        /// Builds one DataRow per call from consecutive name/value/type triples and appends it to
        /// the shared dataTable. Because of that, a table's rows arrive one callback at a time
        /// during load_table_c.
        /// </summary>
        private static void load_table_cb( IntPtr [] p, int nLen)
        {
            //nLen传来的是列数，每一列数据包含三个IntPtr，分别是name,value,type
            DataRow dataRow = new DataRow(0);
            for (int i = 0; i < nLen; i++)
            {
                DataField df = new DataField();
                df.name = IntPtrToString(p[i*3]);
                df.value = IntPtrToString(p[i*3+1]);
                // The type slot holds its integer value in the pointer itself. Only the last
                // decimal digit of that value is parsed; for example, a value of 8 gives "8" and
                // DFT_Str. A parse failure leaves type_int at 0, which is DFT_None.
                string type = p[i*3+2].ToString();
                int type_int = 0;
                Int32.TryParse(type.Substring(type.Length - 1, 1), out type_int);
                df.type = (DataFieldType)type_int;
                dataRow.fields.Add(df);
            }
            dataRow.ncol = dataRow.fields.Count;
            dataTable.rows.Add(dataRow);
        }


        //表属性外层的datasource暂时废弃，以类型的方式标注传入
        public int load_table(string tableName, string instruments, string startDate, string endDate, string fields, string cond, out DataTable table
            ,int datasource = 0)
        {
            // table is always assigned, even on failure. An empty or null tableName returns -1
            // before any native call, leaving the table with 0 rows.
            table = new DataTable(0,0);
            if (tableName == null || tableName.Length == 0)
                return -1;
            

            // Clearing here keeps rows from a previous load out of the result, because
            // load_table_cb only appends.
            dataTable.rows.Clear();
            int ret = load_table_c(tableName, instruments, startDate, endDate, fields, cond, loadTabCB, datasource);
            if (ret == 0)
            {
                // Row and column counts are set only on success. For example, 3 rows of 5 fields
                // give nrow 3 and ncol 5, and the returned table gets a deep copy of the rows.
                dataTable.nrow = dataTable.rows.Count;
                dataTable.ncol = dataTable.nrow > 0 ? dataTable.rows[0].fields.Count:0;
                table.ncol = dataTable.ncol;
                table.nrow = dataTable.nrow;
                table.rows = Clone<DataRow>(dataTable.rows);
            }
            return ret;
        }

        /// <summary>
        /// Returns "" on any failure and logs the native code. A bufferSize of 0 selects the
        /// default size.
        /// </summary>
        public string load_table_to_json(string tableName, string instruments, string startDate, string endDate, string fields, string cond,
            int bufferSize = 0,int datasource = 0)
        {

            string result = "";
            int per_ptr_size = Marshal.SizeOf(typeof(IntPtr));
            if (bufferSize == 0)
                bufferSize = 100 * 1024 * 1024;//default: 100 MB
            // The allocation is bufferSize rounded down to a multiple of the pointer size; for
            // example, 1001 with 8-byte pointers allocates 1000 bytes. The default of 104857600
            // bytes is already a multiple.
            IntPtr ptr = Marshal.AllocHGlobal(bufferSize / per_ptr_size * per_ptr_size);
            int ret = load_table_to_json_c(ptr, bufferSize, tableName, instruments, startDate, endDate, fields, cond, datasource);
            if (ret == 0)
            {
                result = IntPtrToString(ptr);
            }
            else if (ret == -100)
            {
                errorlog(to_console, "C# Porter: load_table_to_json: Buffer was too small");
            }
            else
            {
                errorlog(to_console, "C# Porter: load_table_to_json: error, ret="+ret);
            }
            // Freed on every path after the string has been copied out, so result does not refer
            // to native memory.
            Marshal.FreeHGlobal(ptr);
            return result;
        }

        // 深拷贝
        public static List<T> Clone<T>(Object List)
        {
            // Deep-copies a list by writing it with DataContractSerializer to a memory stream,
            // rewinding, and reading it back. The element type must be serializable, and the
            // result is null if the round trip does not produce a List<T>.
            using (Stream objectStream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(List.GetType());
                serializer.WriteObject(objectStream, List);
                objectStream.Seek(0, SeekOrigin.Begin);
                return serializer.ReadObject(objectStream) as List<T>;
            }
        }//深拷贝

        /// <summary>
        /// Uses the same serialize-and-read-back copy for dictionaries keyed by string.
        /// get_positions uses it so callers get positions detached from posDict.
        /// </summary>
        public static Dictionary<string, T> Clone<TKey, T>(Object dict)
        {
            using (Stream objectStream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(dict.GetType());
                serializer.WriteObject(objectStream, dict);
                objectStream.Seek(0, SeekOrigin.Begin);
                return serializer.ReadObject(objectStream) as Dictionary<string, T>;
            }
        }


        /// <summary>
        /// Shared buffer filled by get_tick_slice_cb during get_tick_slice_c and cleared before
        /// each request.
        /// </summary>
        private static List<TickStruct> tickSlices = new List<TickStruct>();
        private getTickSliceCB getTSCB = new getTickSliceCB(get_tick_slice_cb);

        private static void get_tick_slice_cb(TickStruct tick)
        {
            tickSlices.Add(tick);
        }

        /// <summary>
        /// Returns null for an empty symbol or a nonzero native return. Otherwise it returns a deep
        /// copy of every tick the library delivered between the start and end date/time arguments,
        /// in the order received.
        /// </summary>
        public List<TickStruct> get_tick_slice(string symbol, int startDate, int startTime, int endDate, int endTime)
        {
            if(symbol == null || symbol.Length == 0)
            {
                return null;
            }

            tickSlices.Clear();
            int ret = get_tick_slice_c(symbol, startDate, startTime, endDate, endTime, getTSCB);
            if(ret != 0)
            {
                return null;
            }
            return Clone<TickStruct>(tickSlices);
        }

        private static List<BarStruct> barSlices = new List<BarStruct>();
        private getBarSliceCB getBSCB = new getBarSliceCB(get_bar_slice_cb);

        private static void get_bar_slice_cb(BarStruct bar)
        {
            barSlices.Add(bar);
        }

        /// <summary>
        /// Works like get_tick_slice but for bars, collecting through get_bar_slice_cb into the
        /// static barSlices list.
        /// </summary>
        public List<BarStruct> get_bar_slice(string symbol, int startDate, int startTime, int endDate, int endTime)
        {
            if (symbol == null || symbol.Length == 0)
            {
                return null;
            }

            barSlices.Clear();
            int ret = get_bar_slice_c(symbol, startDate, startTime, endDate, endTime, getBSCB);
            if (ret != 0)
            {
                return null;
            }
            return Clone<BarStruct>(barSlices);
        }

        /// <summary>
        /// The buffer is 32 pointer sizes long: 256 bytes in a 64-bit process and 128 in a 32-bit
        /// one. The result stays "" unless the native call returns 0.
        /// </summary>
        public string get_dominant_future(string future_id_short)
        {
            string result = "";
            int per_ptr_size = Marshal.SizeOf(typeof(IntPtr));
            IntPtr ptr = Marshal.AllocHGlobal(32 * per_ptr_size);
            int ret = get_dominant_future_c(future_id_short, ptr);
            if (ret == 0)
            {
                result = IntPtrToString(ptr);
            }
            Marshal.FreeHGlobal(ptr);

            return result;
        }


        /// <summary>
        /// Instance fields keep these delegates alive while this strategy object exists, since
        /// load_table and get_future_contracts pass them to native code.
        /// </summary>
        private loadTableCB loadTabCB = new loadTableCB(load_table_cb);

        private loadTableCB cb = new loadTableCB(load_future_contracts_cb);

        /// <summary>
        /// Keeps only the value of each triple, which holds a contract code. Name and type are not
        /// read, so each field's type stays DFT_None.
        /// </summary>
        private static void load_future_contracts_cb(IntPtr[] p, int nLen)
        {
            //nLen传来的是列数，每一列数据包含三个IntPtr，分别是name,value,type
            DataRow dataRow = new DataRow(0);
            for (int i = 0; i < nLen; i++)
            {
                DataField df = new DataField();
                df.value = IntPtrToString(p[i * 3+1]);//value字段为合约代码
                dataRow.fields.Add(df);
            }
            dataRow.ncol = dataRow.fields.Count;
            dataTable.rows.Add(dataRow);
        }
        /// <summary>
        /// Returns an empty array on failure or when no row arrived. Otherwise it returns one slot
        /// per field of the first row, and a slot whose code is empty stays null.
        /// </summary>
        public String[] get_future_contracts(string future_id_short)
        {
            // Replacing the shared table means rows left over from an earlier load_table are not
            // mixed in, and that table's contents are discarded.
            dataTable = new DataTable(0, 0);
            int ret = get_future_contracts_data_field_c(future_id_short, cb);
            String[] result = new String[]{};
            if(ret == 0)
            {
                //load到的合约只有一行
                if(dataTable.rows.Count > 0)
                {
                    var dataRow = dataTable.rows[0];
                    result = new String[dataRow.fields.Count];
                    for(int i=0; i< dataRow.fields.Count; i++)
                    {
                        var code = dataRow.fields[i].value;
                        if (code.Length > 0)
                        {
                            result[i] = code;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Uses a 1024-pointer buffer, which is 8192 bytes in a 64-bit process, and returns ""
        /// unless the native call returns 0.
        /// </summary>
        public string get_instance_dir()
        {
            string result = "";
            int per_ptr_size = Marshal.SizeOf(typeof(IntPtr));
            IntPtr ptr = Marshal.AllocHGlobal(1024 * per_ptr_size);
            int ret = get_instance_dir_c(ptr);
            if (ret == 0)
            {
                result = IntPtrToString(ptr);
            }
            Marshal.FreeHGlobal(ptr);
            return result;
        }


        /// <summary>
        /// Both maps are keyed by the GUID string created in add_timer. One holds the action and
        /// the other holds the parameter passed to it on each tick.
        /// </summary>
        private static Dictionary<string, Action<Object>> addTimerCBMap = new Dictionary<string, Action<Object>>();
        private static Dictionary<string, Object> addTimerCBParamMap = new Dictionary<string, Object>();
        /// <summary>
        /// Reads the GUID back from the init pointer. It invokes the stored action only when both
        /// the action and the parameter maps contain that key, so a tick for an unregistered key
        /// does nothing.
        /// </summary>
        private static AddTimerCb addTimerCb = new AddTimerCb((init)=> {
            string key = IntPtrToString(init);
            if(key != "" && addTimerCBMap.ContainsKey(key))
            {
                if (addTimerCBParamMap.ContainsKey(key))
                {
                    addTimerCBMap[key].Invoke(addTimerCBParamMap[key]);
                }
            }
        });

        /// <summary>
        /// Creates a fresh GUID as the key and passes an unmanaged copy of it as the timer's init
        /// pointer. The action and parameter are recorded only when the returned timer id is
        /// positive.
        /// </summary>
        public int add_timer(int interval, bool immediately_callback, Action<Object> act, Object param)
        {
            string guid = Guid.NewGuid().ToString();
            IntPtr guidIntPtr = Marshal.StringToHGlobalAnsi(guid);
            int timerId = add_timer_c(interval, immediately_callback, addTimerCb, guidIntPtr);
            if (timerId > 0)
            {
                addTimerCBMap[guid] = act;
                addTimerCBParamMap[guid] = param;
            }
            return timerId;
        }

        /// <summary>
        /// Only stops the native timer. The entries in the two timer maps stay in place.
        /// </summary>
        public int cancel_timer(int timerId)
        {
            return cancel_timer_c(timerId);
        }

    }
}
