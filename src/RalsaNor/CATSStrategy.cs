/*
 * Bridges a C# trading strategy to a native backtesting and trading library through P/Invoke. The
 * constructor registers a set of static callbacks with the native side. Each callback converts
 * native data into managed types and forwards it to a virtual hook on the single static instance,
 * which subclasses override. Outgoing calls mostly wrap native entry points one to one. Order and
 * cancel calls tag each request with a generated id so the caller's argument can be matched when
 * the result callback fires. Table, slice, position and contract queries work the same way: each
 * resets a shared static buffer, lets a native callback fill it, then copies or hands it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace CATSBTCSharp
{
    /// <summary>
    /// Base class for strategies: subclasses override the virtual on_* hooks, and all native events
    /// reach them through the static instance field. Most bridging state is static, so every object
    /// of this class shares it.
    /// </summary>
    public class CATSStrategy
    {
        /// <summary>
        /// Every DllImport in this class binds to this one shared library, so all entry points must
        /// be exported by the same module.
        /// </summary>
        private const string dllName = "libcatsbt_porter_py.so";

        /// <summary>
        /// Set by the constructor and read by every static callback. Only the most recently
        /// constructed object receives native events, and a callback that fires before any
        /// construction would find it null.
        /// </summary>
        public static CATSStrategy instance;
        /// <summary>
        /// Guards get_positions against re-entry while native code is still feeding
        /// get_position_cb; a nested call sees true and returns -1 instead of clearing posDict
        /// mid-fill.
        /// </summary>
        private bool isFetchingPosition;

        // CPP中一定是__stdcall调用约定
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int run_backtest([MarshalAs(UnmanagedType.LPStr)] string instance_id,
                                               [MarshalAs(UnmanagedType.LPStr)] string log_file_name,
                                               [MarshalAs(UnmanagedType.LPStr)] string cfg_file_path,
                                               bool is_debug, int req_port, int sub_port,
                                               bool is_real_trading,
                                                bool need_ai_eval = false);

        /// <summary>
        /// The callback order here must match the native signature exactly, because the arguments
        /// are bound by position. The bar callback is the last parameter and defaults to null; the
        /// constructor always passes obarcb.
        /// </summary>
        [DllImport(dllName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern void register_callbacks([MarshalAs(UnmanagedType.FunctionPtr)] InitCB initcb,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] OnInitCB oinitcb,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] SessionStartCB sbegincb,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] SessionEndCB sendcb,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] ReplayDoneCB rdonecb,
                                                      [MarshalAs(UnmanagedType.FunctionPtr)] OnTickCB otickcb,
                                                          [MarshalAs(UnmanagedType.FunctionPtr)] OnTransCB otranscb,
                                                          [MarshalAs(UnmanagedType.FunctionPtr)] TradeUpdateCB otradecb,
                                                          [MarshalAs(UnmanagedType.FunctionPtr)] OrderUpdateCB oordercb,
                                                          [MarshalAs(UnmanagedType.FunctionPtr)] EntrustCB oentrustcb,
                                                          [MarshalAs(UnmanagedType.FunctionPtr)] CancelCB ocancelcb,
                                                           [MarshalAs(UnmanagedType.FunctionPtr)] OnBarCB obarcb = null);
        // 交易API
        [DllImport(dllName, EntryPoint = "submit_order", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int submit_order_c(
                                                [MarshalAs(UnmanagedType.LPStr)] string acctType,
                                                [MarshalAs(UnmanagedType.LPStr)] string acct,
                                                [MarshalAs(UnmanagedType.LPStr)] string symbol,
                                                [MarshalAs(UnmanagedType.LPStr)] string tradeSide,
                                                [MarshalAs(UnmanagedType.LPStr)] string priceType,
                                                float price,
                                                uint qty,
                                                [MarshalAs(UnmanagedType.LPStr)] string orderParam,
                                                [MarshalAs(UnmanagedType.LPStr)] string clOrderNo,
                                                IntPtr requestId);
        /// <summary>
        /// Unlike submit_order_c, this import sets neither CharSet nor CallingConvention, so it
        /// uses the DllImport defaults. The string arguments are still marshalled as LPStr
        /// explicitly.
        /// </summary>
        [DllImport(dllName, EntryPoint = "cancel_order")]
        private static extern int cancel_order_c([MarshalAs(UnmanagedType.LPStr)] string orderNo,
                                                                      [MarshalAs(UnmanagedType.LPStr)] string acctType,
                                                                      [MarshalAs(UnmanagedType.LPStr)] string acct,
                                                                      IntPtr requestId);
        /// <summary>
        /// Each sub_/unsub_ pair turns pushed data on or off for one symbol. The public wrappers
        /// below return the native int unchanged.
        /// </summary>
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
        /// <summary>
        /// The three log imports take a to_console flag; the C# side decides the flag through the
        /// static to_console field when it calls the porter helpers.
        /// </summary>
        [DllImport(dllName, EntryPoint = "infolog")]
        private static extern void infolog_c(bool to_console, string info);
        [DllImport(dllName, EntryPoint = "warnlog")]
        private static extern void warnlog_c(bool to_console, string info);
        [DllImport(dllName, EntryPoint = "errorlog")]
        private static extern void errorlog_c(bool to_console, string info);
        /// <summary>
        /// Both clock getters return the native value as an unsigned 32-bit integer. The public
        /// wrappers pass it through without converting it.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_YYYYMMDD")]
        private static extern UInt32 get_YYYYMMDD_c();
        [DllImport(dllName, EntryPoint = "get_HHMMSSsss")]
        private static extern UInt32 get_HHMMSSsss_c();
        /// <summary>
        /// The native side fills the caller's struct through the ref parameter. The wrapper
        /// get_commodity_info hides this behind an out parameter.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_commodity_info")]
        private static extern int get_commodity_info_c(string table_name,ref CommodityInfo info);
        /// <summary>
        /// is_cross_night defaults to false, so a two-argument call sets a window inside one day.
        /// </summary>
        [DllImport(dllName, EntryPoint = "set_start_end_time")]
        private static extern int set_start_end_time_c(int start_hhmmss, int end_hhmmss,
                                                    bool is_cross_night = false);
        [DllImport(dllName, EntryPoint = "set_start_end_day")]
        private static extern int set_start_end_day_c(int start_day, int end_day);
        /// <summary>
        /// Both values are written by native code into the out parameters. No return code is
        /// available from this import.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_start_end_day")]
        private static extern void get_start_end_day_c(out int start_day, out int end_day);
        [DllImport(dllName, EntryPoint = "sub_trade")]
        private static extern int sub_trade_c(string acct_type, string acct);
        [DllImport(dllName, EntryPoint = "sub_order")]
        private static extern int sub_order_c(string acct_type, string acct);

        // 账户/资金类API
        [DllImport(dllName, EntryPoint = "init_fund")]
        private static extern int init_fund_c(Double beginBalance, string acct_type, string acct);
        /// <summary>
        /// Extends init_fund with fee and tax parameters. money_type defaults to "0" when callers
        /// omit it.
        /// </summary>
        [DllImport(dllName, EntryPoint = "init_fund_and_fee")]
        private static extern int init_fund_and_fee_c(double begin_balance, double open_comn, double sell_comn,
            double min_comn, double open_tax, double sell_tax, string acct_type, string acct, string money_type = "0");
        [DllImport(dllName, EntryPoint = "get_fund")]
        private static extern int get_fund_c(ref Fund fund);
        /// <summary>
        /// qty is signed and cost is a float here, while init_position exposes the same types with
        /// empty-string defaults for the account fields and longShort.
        /// </summary>
        [DllImport(dllName, EntryPoint = "init_position")]
        private static extern int init_position_c(string symbol, int qty, float cost, string acct_type, string acct,
            string longShort);
        [DllImport(dllName, EntryPoint = "get_position")]
        private static extern int get_position_c(string symbol, ref Position pos);
        /// <summary>
        /// Reports positions by invoking the supplied callback once per position rather than by
        /// returning a list; get_positions collects those calls.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_positions")]
        private static extern int get_positions_c([MarshalAs(UnmanagedType.FunctionPtr)] getPositionCB gpositioncb);

        [DllImport(dllName, EntryPoint = "set_debug")]
        private static extern void set_debug_c(bool isdebug);

        /// <summary>
        /// Row-by-row table load: native code calls loadTableCB with a flat pointer array per row.
        /// load_table1 uses the struct-based variant below, and load_table_to_json writes into a
        /// caller buffer instead.
        /// </summary>
        [DllImport(dllName, EntryPoint = "load_table")]
        private static extern int load_table_c(string tableName, string instruments, string startDate,
                                                    string endDate, string fields, string cond,
                                                [MarshalAs(UnmanagedType.FunctionPtr)] loadTableCB ltablecb,int datasource = 0);
        /// <summary>
        /// Same query as load_table_c, but each row arrives as one DataRowC struct with inline
        /// fields rather than as a pointer array.
        /// </summary>
        [DllImport(dllName, EntryPoint = "load_table1")]
        private static extern int load_table_c1(string tableName, string instruments, string startDate,
                                                    string endDate, string fields, string cond,
                                                [MarshalAs(UnmanagedType.FunctionPtr)] loadTableCB1 ltablecb,int datasource = 0);
        /// <summary>
        /// Native code writes the JSON into the caller-allocated buffer of bufferSize bytes.
        /// load_table_to_json treats -100 as a buffer that is too small.
        /// </summary>
        [DllImport(dllName, EntryPoint = "load_table_to_json")]
        private static extern int load_table_to_json_c(IntPtr data, int bufferSize, string tableName, string instruments,
                                                    string startDate,
                                                    string endDate, string fields, string cond, int datasource = 0);

        /// <summary>
        /// Forwards a per-data-type logging switch; the meaning of data_type values is defined by
        /// the native side.
        /// </summary>
        [DllImport(dllName, EntryPoint = "set_log_data_flag")]
        private static extern void set_log_data_flag_c(int data_type, bool v);

        // 通过行情推送类型,设置回测类型
        // 以避免需要了解含义不直观的、需要查文档的接口参数
        [DllImport(dllName, EntryPoint = "set_backtest_type")]
        private static extern void set_backtest_type_c(BackTestType type);

        /// <summary>
        /// Selects the market by name; the string is passed through unchanged.
        /// </summary>
        [DllImport(dllName, EntryPoint = "set_market")]
        private static extern void set_market_c(string market);

        /// <summary>
        /// Streams each tick in the date/time range to the callback; get_tick_slice gathers them
        /// into tickSlices.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_tick_slice")]
        private static extern int get_tick_slice_c(string symbol, int startDate, int startTime, int endDate, int endTime,
                                               [MarshalAs(UnmanagedType.FunctionPtr)] getTickSliceCB cb);
        /// <summary>
        /// Bar counterpart of get_tick_slice_c; each bar is delivered through getBarSliceCB into
        /// barSlices.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_bar_slice")]
        private static extern int get_bar_slice_c(string symbol, int startDate, int startTime, int endDate, int endTime,
                                               [MarshalAs(UnmanagedType.FunctionPtr)] getBarSliceCB cb);

        /// <summary>
        /// Writes a null-terminated ANSI string into the caller's buffer and returns 0 on success,
        /// which get_dominant_future then reads.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_dominant_future")]
        private static extern int get_dominant_future_c(string future_id_short, IntPtr ptr);
        /// <summary>
        /// Reuses the loadTableCB shape: the contract list comes back as one row of fields, which
        /// get_future_contracts reads.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_future_contracts_data_field")]
        private static extern int get_future_contracts_data_field_c(string future_id_short,
                                               [MarshalAs(UnmanagedType.FunctionPtr)] loadTableCB loadTableCb);
        /// <summary>
        /// Writes the directory into a caller buffer; get_instance_dir allocates and frees it.
        /// </summary>
        [DllImport(dllName, EntryPoint = "get_instance_dir")]
        private static extern int get_instance_dir_c(IntPtr ptr);

        // 增加一个定时器
        [DllImport(dllName, EntryPoint = "add_timer")]
        private static extern int add_timer_c(int interval, bool immediately_callback, AddTimerCb cb, IntPtr uuid);
        // 取消已经增加的定时器
        [DllImport(dllName, EntryPoint = "cancel_timer")]
        private static extern int cancel_timer_c(int timerId);

        /// <summary>
        /// The counter is incremented before use, so the first id is "reqId1", the next "reqId2".
        /// It is static and never reset, so ids stay unique across sessions within one process.
        /// </summary>
        public static string nextRequestId()
        {
            requestIdCounter++;
            return "reqId" + requestIdCounter;
        }

        /// <summary>
        /// All porter trace messages go through here, so they are dropped unless log_porter is
        /// true. log_porter starts false and set_debug changes it.
        /// </summary>
        private static void infolog_c_porter(bool to_console, string info)
        {
            if (log_porter)
            {
                infolog_c(to_console, info);
            }
        }

        /// <summary>
        /// Receives nLen contiguous DataFieldC records starting at p and turns them into a name to
        /// value dictionary for the strategy's init. The int returned by init goes straight back to
        /// native code.
        /// </summary>
        private static int init_cb(IntPtr p, int nLen)
        {
            infolog_c_porter(to_console, "C# Porter:init_cb");
            Dictionary<string, string> param = new Dictionary<string, string>();
            // Marshal.SizeOf respects Pack = 1, so with 8-byte pointers each record is 8 + 8 + 4 =
            // 20 bytes. That size is the stride between records.
            int fieldSize = Marshal.SizeOf(typeof(DataFieldC));
            for (int idx = 0; idx < nLen; idx++)
            {
                // Record idx starts at p plus idx times the record size; for example idx 2 with
                // 20-byte records is read from p + 40.
                DataFieldC field = Marshal.PtrToStructure<DataFieldC>(new IntPtr(p.ToInt64() + idx * fieldSize));
                // Dictionary.Add throws on a repeated name, so duplicate field names from native
                // code raise ArgumentException here. A null name pointer becomes the key "".
                param.Add(IntPtrToString(field.name), IntPtrToString(field.value));
            }
            return instance.init(param);
        }

        private static int on_init_cb()
        {
            infolog_c_porter(to_console, "C# Porter:on_init_cb");
            return instance.on_init();
        }

        /// <summary>
        /// Clearing requestIdToArg here drops every pending order/cancel argument from the previous
        /// session. A late entrust or cancel callback for such a request then hands the strategy a
        /// null arg.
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
        /// The OrderUpdateData constructor copies every string pointer into a managed string before
        /// the hook runs, so the strategy never touches the native pointers.
        /// </summary>
        private static void on_order_cb(OrderUpdateDataC datac)
        {
            infolog_c_porter(to_console, "C# Porter:on_order_cb");
            instance.on_order(new OrderUpdateData(datac));
        }

        private static void on_trade_cb(TradeDataC datac)
        {
            infolog_c_porter(to_console, "C# Porter:on_trade_cb");
            instance.on_trade(new TradeData(datac));
        }

        /// <summary>
        /// Tick text is logged only when both log_tick and log_porter are true, because
        /// infolog_c_porter checks log_porter as well.
        /// </summary>
        private static void on_tick_cb(TickStruct data)
        {
            if (log_tick)
            {
                infolog_c_porter(to_console, "C# Porter:on_tick_cb:" + data.toString());
            }
            instance.on_tick(data);
        }

        /// <summary>
        /// Bars share the log_tick switch with ticks; there is no separate bar logging flag.
        /// </summary>
        private static void on_bar_cb(BarStruct data)
        {
            if (log_tick)
            {
                infolog_c_porter(to_console, "C# Porter:on_bar_cb:" + data.toString());
            }
            instance.on_bar(data);
        }

        /// <summary>
        /// Unlike ticks and bars, this trace does not depend on log_tick and only needs log_porter.
        /// </summary>
        private static void on_trans_cb(TransStruct data)
        {
            infolog_c_porter(to_console, "C# Porter:on_trans_cb");
            instance.on_transaction(data);
        }

        /// <summary>
        /// argPtr carries the request id string that submit_order allocated. The id is looked up to
        /// recover the caller's arg, and the pointer is then freed here. If the id is missing,
        /// TryGetValue leaves arg null.
        /// </summary>
        private static void on_entrust_cb(IntPtr orderNoPtr, bool bSuccess, IntPtr messagePtr, IntPtr argPtr)
        {
            infolog_c_porter(to_console, "C# Porter:on_entrust_cb");
            string orderNo = IntPtrToString(orderNoPtr);
            string message = IntPtrToString(messagePtr);
            string requestId = IntPtrToString(argPtr);
            object arg;
            requestIdToArg.TryGetValue(requestId, out arg);
            instance.on_entrust(orderNo, bSuccess, message, arg);
            // Frees the HGlobal memory that arrived as argPtr after the hook returns. The id
            // string has already been copied, so nothing reads the pointer afterwards.
            Marshal.FreeHGlobal(argPtr);
        }

        /// <summary>
        /// Mirrors on_entrust_cb for cancel results: the request id from argPtr selects the stored
        /// arg, and argPtr is freed after the strategy hook returns.
        /// </summary>
        private static void on_cancel_cb(IntPtr orderNoPtr, bool bSuccess, IntPtr messagePtr, IntPtr argPtr)
        {
            infolog_c_porter(to_console, "C# Porter:on_cancel_cb");
            string orderNo = IntPtrToString(orderNoPtr);
            string message = IntPtrToString(messagePtr);
            string requestId = IntPtrToString(argPtr);
            object arg;
            requestIdToArg.TryGetValue(requestId, out arg);
            instance.on_cancel(orderNo, bSuccess, message, arg);
            Marshal.FreeHGlobal(argPtr);
        }

        /// <summary>
        /// These delegates live in instance fields, so they stay reachable as long as this object
        /// does. That covers the native calls made during the query methods that pass them.
        /// </summary>
        private loadTableCB loadTabCB = new loadTableCB(load_table_cb);
        private loadTableCB1 loadTabCB1 = new loadTableCB1(load_table_cb1);
        private getTickSliceCB getTSCB = new getTickSliceCB(get_tick_slice_cb);
        private getBarSliceCB getBSCB = new getBarSliceCB(get_bar_slice_cb);
        private loadTableCB cb = new loadTableCB(load_future_contracts_cb);

        /// <summary>
        /// Registers the static callbacks with native code and makes this object the target of all
        /// of them. Because run_bt is an instance method, the callbacks are always registered
        /// before a run starts.
        /// </summary>
        public CATSStrategy()
        {
            instance = this;
            register_callbacks(initcb, oinitcb, sbegincb, sendcb, rdonecb, otickcb, otranscb, otradecb, oordercb, oentrustcb, ocancelcb, obarcb);
        }

        /// <summary>
        /// Returns -1 and prints a message unless token equals the fixed runner string. Otherwise
        /// it starts the native run and returns the native result.
        /// </summary>
        public int run_bt(string token, string instance_id, string log_file_name, string cfg_file_path, bool is_debug, int req_port, int sub_port, bool is_real_trading, bool need_ai_eval = false)
        {
            if (token != "RUNNER_TOKEN_PLACEHOLDER")
            {
                Console.WriteLine("can not run strategy from programs other than CATSBTCSharpRunner.");
                return -1;
            }
            return run_backtest(instance_id, log_file_name, cfg_file_path, is_debug, req_port, sub_port, is_real_trading, need_ai_eval);
        }

        /// <summary>
        /// Receives the name/value parameters decoded by init_cb; the returned int is passed back
        /// to native code, and the default 0 is returned when not overridden.
        /// </summary>
        public virtual int init(Dictionary<string, string> param)
        {
            return 0;
        }

        public virtual int on_init()
        {
            return 0;
        }

        /// <summary>
        /// Called through on_session_begin_cb after requestIdToArg has been cleared. The return
        /// value goes back to native code.
        /// </summary>
        public virtual int on_session_begin(int date)
        {
            return 0;
        }

        public virtual int on_session_end(int date)
        {
            return 0;
        }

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
        /// arg is whatever object was passed to submit_order for this request, or null if none was
        /// passed or the session was reset in between.
        /// </summary>
        public virtual void on_entrust(string orderNo, bool bSuccess, string message, object arg = null)
        {
        }

        public virtual void on_cancel(string orderNo, bool bSuccess, string message, object arg = null)
        {
        }

        public virtual void on_trade(TradeData data)
        {
        }

        /// <summary>
        /// Receives a fully managed copy of the native order update; null native strings appear as
        /// empty strings.
        /// </summary>
        public virtual void on_order(OrderUpdateData data)
        {
        }

        public virtual void on_replay_done()
        {
        }

        /// <summary>
        /// A zero pointer yields "" rather than null, so every string built through this helper is
        /// non-null.
        /// </summary>
        public static string IntPtrToString(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero)
            {
                return "";
            }
            return Marshal.PtrToStringAnsi(ptr);
        }

        /// <summary>
        /// Allocates unmanaged memory that the caller owns and must release with
        /// Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr stringToIntPtr(string str)
        {
            return Marshal.StringToHGlobalAnsi(str);
        }

        /// <summary>
        /// Stores arg under a fresh request id and passes that id to native code as an unmanaged
        /// string. on_entrust_cb later recovers arg from it and frees the string. The native return
        /// code is handed back unchanged.
        /// </summary>
        public int submit_order(OrderRequest req, object arg = null)
        {
            infolog_c_porter(to_console, "C# Porter:submit_order:" + req.toString());
            string requestId = nextRequestId();
            IntPtr requestIdPtr = stringToIntPtr(requestId);
            requestIdToArg[requestId] = arg;
            return submit_order_c(req.acctType, req.acct, req.symbol, req.tradeSide, req.priceType, req.price, req.qty, req.orderParam, req.clOrderNo, requestIdPtr);
        }

        /// <summary>
        /// Same request-id scheme as submit_order; the pointer is freed in on_cancel_cb when the
        /// cancel result arrives.
        /// </summary>
        public int cancel_order(string orderNo, string acctType, string acct, object arg = null)
        {
            infolog_c_porter(to_console, "C# Porter:cancel_order:orderNo=" + orderNo);
            string requestId = nextRequestId();
            IntPtr requestIdPtr = stringToIntPtr(requestId);
            requestIdToArg[requestId] = arg;
            return cancel_order_c(orderNo, acctType, acct, requestIdPtr);
        }

        /// <summary>
        /// The subscribe/unsubscribe wrappers add no checks of their own; symbol is passed as is,
        /// and the native code is returned.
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

        public int sub_bars(string symbol)
        {
            return sub_bars_c(symbol);
        }

        public int unsub_bars(string symbol)
        {
            return unsub_bars_c(symbol);
        }

        /// <summary>
        /// Returns the native date value unchanged.
        /// </summary>
        public uint get_YYYYMMDD()
        {
            return get_YYYYMMDD_c();
        }

        public uint get_HHMMSSsss()
        {
            return get_HHMMSSsss_c();
        }

        /// <summary>
        /// Unlike infolog_c_porter, these public log methods ignore log_porter and always call the
        /// native logger.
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
        /// Also sets log_porter, so turning debug on enables all porter trace messages in this
        /// class.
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
        /// The enum is marshalled as its int value: TICK 0, MINUTE 1, DAILY 2.
        /// </summary>
        public void set_backtest_type(BackTestType type)
        {
            set_backtest_type_c(type);
        }

        public void set_market(string market)
        {
            set_market_c(market);
        }

        /// <summary>
        /// Starts from a default struct so info has a defined value even if native code leaves it
        /// untouched. The native return code is passed back.
        /// </summary>
        public int get_commodity_info(string table_name, out CommodityInfo info)
        {
            CommodityInfo result = default(CommodityInfo);
            int ret = get_commodity_info_c(table_name, ref result);
            info = result;
            return ret;
        }

        public int set_start_end_time(int start_hhmmss, int end_hhmmss, bool is_cross_night = false)
        {
            return set_start_end_time_c(start_hhmmss, end_hhmmss, is_cross_night);
        }

        public int set_start_end_day(int start_day, int end_day)
        {
            return set_start_end_day_c(start_day, end_day);
        }

        /// <summary>
        /// Native code writes both values directly; no return code is available.
        /// </summary>
        public void get_start_end_day(out int start_day, out int end_day)
        {
            get_start_end_day_c(out start_day, out end_day);
        }

        public int sub_trade(string acct_type, string acct)
        {
            return sub_trade_c(acct_type, acct);
        }

        public int sub_order(string acct_type, string acct)
        {
            return sub_order_c(acct_type, acct);
        }

        /// <summary>
        /// Overload without fees; the fee-aware overload below calls init_fund_and_fee instead.
        /// </summary>
        public int init_fund(double begin_balance, string acct_type, string acct)
        {
            return init_fund_c(begin_balance, acct_type, acct);
        }

        public int init_fund(double begin_balance, double open_comn, double sell_comn, double min_comn, double open_tax, double sell_tax, string acct_type, string acct, string money_type = "0")
        {
            return init_fund_and_fee_c(begin_balance, open_comn, sell_comn, min_comn, open_tax, sell_tax, acct_type, acct, money_type);
        }

        /// <summary>
        /// Same pattern as get_commodity_info: a zeroed Fund is filled by ref and copied to the out
        /// parameter.
        /// </summary>
        public int get_fund(out Fund fund)
        {
            Fund result = default(Fund);
            int ret = get_fund_c(ref result);
            fund = result;
            return ret;
        }

        /// <summary>
        /// Account type, account and longShort default to empty strings when omitted.
        /// </summary>
        public int init_position(string symbol, int qty, float cost, string acct_type = "", string acct = "", string longShort = "")
        {
            return init_position_c(symbol, qty, cost, acct_type, acct, longShort);
        }

        /// <summary>
        /// pos is a default Position if native code writes nothing; check the return code before
        /// trusting it.
        /// </summary>
        public int get_position(string symbol, out Position pos)
        {
            Position result = default(Position);
            int ret = get_position_c(symbol, ref result);
            pos = result;
            return ret;
        }

        /// <summary>
        /// Called by native code once per position during get_positions. Entries with an empty
        /// symbol are skipped, and a repeated symbol overwrites the earlier entry.
        /// </summary>
        private static void get_position_cb(Position pos)
        {
            if (posDict != null && pos.symbol.Length > 0)
            {
                posDict[pos.symbol] = pos;
            }
        }

        /// <summary>
        /// Clears the shared posDict, lets native code fill it through get_position_cb, then
        /// returns a copy. The copy does not change when the next call clears posDict. Returns -1
        /// with a null result if a fetch is already in progress.
        /// </summary>
        public int get_positions(out Dictionary<string, Position> positions)
        {
            if (isFetchingPosition)
            {
                positions = null;
                return -1;
            }
            isFetchingPosition = true;
            posDict.Clear();
            get_positions_c(gpositioncb);
            positions = Clone<string, Position>(posDict);
            isFetchingPosition = false;
            return 0;
        }

        /// <summary>
        /// Builds one DataRow per native call from a flat pointer array of (name, value, type)
        /// triples: field idx uses slots idx*3, idx*3+1 and idx*3+2. The row is appended to the
        /// static dataTable that load_table reset.
        /// </summary>
        private static void load_table_cb(IntPtr[] p, int nLen)
        {
            DataRow row = new DataRow(0);
            for (int idx = 0; idx < nLen; idx++)
            {
                DataField field = new DataField();
                field.name = IntPtrToString(p[idx * 3]);
                field.value = IntPtrToString(p[idx * 3 + 1]);
                // The type comes from the decimal text of the third pointer's own value, not from
                // memory it points to.
                string typeText = p[idx * 3 + 2].ToString();
                int typeValue = 0;
                // Only the last character of that text is parsed. For example, a value of 8 gives
                // "8" and so DFT_Str, and 13 gives "3" and so DFT_Int32. If parsing fails,
                // typeValue stays 0 and the type is DFT_None.
                int.TryParse(typeText.Substring(typeText.Length - 1, 1), out typeValue);
                field.type = (DataFieldType)typeValue;
                row.fields.Add(field);
            }
            // ncol is set from the fields actually added, because the row was created with 0
            // columns.
            row.ncol = row.fields.Count;
            dataTable.rows.Add(row);
        }

        /// <summary>
        /// Returns -1 with an empty table for a null or empty tableName without calling native
        /// code. On success the returned table shares its rows list with the static dataTable. The
        /// next load replaces dataTable with a new object, so earlier results keep their rows.
        /// </summary>
        public int load_table(string tableName, string instruments, string startDate, string endDate, string fields, string cond, out DataTable table, int datasource = 0)
        {
            table = new DataTable(0, 0);
            if (string.IsNullOrEmpty(tableName))
            {
                return -1;
            }
            dataTable = new DataTable(0, 0);
            int ret = load_table_c(tableName, instruments, startDate, endDate, fields, cond, loadTabCB, datasource);
            if (ret == 0)
            {
                dataTable.nrow = dataTable.rows.Count;
                // The column count is taken from the first row only; an empty result gives 0 rows
                // and 0 columns.
                dataTable.ncol = dataTable.nrow > 0 ? dataTable.rows[0].fields.Count : 0;
                table.ncol = dataTable.ncol;
                table.nrow = dataTable.nrow;
                table.rows = dataTable.rows;
            }
            return ret;
        }

        /// <summary>
        /// Loads a table as one JSON string through a temporary unmanaged buffer. Returns "" on any
        /// failure after logging the error code. A bufferSize of 0 selects the default.
        /// </summary>
        public string load_table_to_json(string tableName, string instruments, string startDate, string endDate, string fields, string cond, int bufferSize = 0, int datasource = 0)
        {
            string json = "";
            int ptrSize = Marshal.SizeOf(typeof(IntPtr));
            if (bufferSize == 0)
            {
                // Default is 100 * 1024 * 1024 = 104857600 bytes.
                bufferSize = 100 * 1024 * 1024;
            }
            // Rounds the allocation down to a whole number of pointers. The default 104857600 is
            // already a multiple of 8, so it is unchanged with 8-byte pointers.
            IntPtr buffer = Marshal.AllocHGlobal(bufferSize / ptrSize * ptrSize);
            int ret = load_table_to_json_c(buffer, bufferSize, tableName, instruments, startDate, endDate, fields, cond, datasource);
            if (ret == 0)
            {
                json = IntPtrToString(buffer);
            }
            else if (ret == -100)
            {
                errorlog(to_console, "C# Porter: load_table_to_json: Buffer was too small");
            }
            else
            {
                errorlog(to_console, "C# Porter: load_table_to_json: error, ret=" + ret);
            }
            // Freed on every path, after the string has been copied out.
            Marshal.FreeHGlobal(buffer);
            return json;
        }

        /// <summary>
        /// Handles one DataRowC per call, reading only the first ncol of its 100 inline fields.
        /// dataTable.ncol is overwritten by every row, so it ends up holding the last row's column
        /// count.
        /// </summary>
        private static void load_table_cb1(DataRowC rowc)
        {
            DataRow row = new DataRow(rowc.ncol);
            for (int idx = 0; idx < rowc.ncol; idx++)
            {
                DataField field = new DataField();
                field.name = IntPtrToString(rowc.fields[idx].name);
                field.value = IntPtrToString(rowc.fields[idx].value);
                field.type = rowc.fields[idx].type;
                row.fields.Add(field);
            }
            row.ncol = row.fields.Count;
            dataTable.ncol = row.ncol;
            dataTable.rows.Add(row);
        }

        /// <summary>
        /// Struct-based counterpart of load_table. On success the returned table is the static
        /// dataTable object itself, with nrow set from its row count.
        /// </summary>
        public int load_table1(string tableName, string instruments, string startDate, string endDate, string fields, string cond, out DataTable table, int datasource = 0)
        {
            infolog(to_console, "C# Porter: load_table1...");
            table = new DataTable(0, 0);
            if (string.IsNullOrEmpty(tableName))
            {
                return -1;
            }
            dataTable = new DataTable(0, 0);
            int ret = load_table_c1(tableName, instruments, startDate, endDate, fields, cond, loadTabCB1, datasource);
            if (ret == 0)
            {
                table = dataTable;
                table.nrow = table.rows.Count;
            }
            return ret;
        }

        /// <summary>
        /// Returns a shallow copy of a List&lt;T&gt;, or null when the object is not a
        /// List&lt;T&gt;.
        /// </summary>
        public static List<T> Clone<T>(object List)
        {
            List<T> source = List as List<T>;
            return source == null ? null : new List<T>(source);
        }

        /// <summary>
        /// Matches the object as Dictionary&lt;string, T&gt;, so it returns null for any other key
        /// type. The copy is shallow but holds struct values here, so Position entries are copied.
        /// </summary>
        public static Dictionary<string, T> Clone<TKey, T>(object dict)
        {
            Dictionary<string, T> source = dict as Dictionary<string, T>;
            return source == null ? null : new Dictionary<string, T>(source);
        }

        /// <summary>
        /// Appends each tick delivered by get_tick_slice_c to the shared tickSlices list.
        /// </summary>
        private static void get_tick_slice_cb(TickStruct tick)
        {
            tickSlices.Add(tick);
        }

        /// <summary>
        /// Returns null for an empty symbol or a nonzero native return. Otherwise it returns a copy
        /// of the collected ticks, so clearing tickSlices on the next call does not affect it.
        /// </summary>
        public List<TickStruct> get_tick_slice(string symbol, int startDate, int startTime, int endDate, int endTime)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            tickSlices.Clear();
            if (get_tick_slice_c(symbol, startDate, startTime, endDate, endTime, getTSCB) != 0)
            {
                return null;
            }
            return Clone<TickStruct>(tickSlices);
        }

        /// <summary>
        /// Appends each bar delivered by get_bar_slice_c to the shared barSlices list.
        /// </summary>
        private static void get_bar_slice_cb(BarStruct bar)
        {
            barSlices.Add(bar);
        }

        /// <summary>
        /// Same contract as get_tick_slice: null on empty symbol or native failure, otherwise a
        /// copy of barSlices.
        /// </summary>
        public List<BarStruct> get_bar_slice(string symbol, int startDate, int startTime, int endDate, int endTime)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return null;
            }
            barSlices.Clear();
            if (get_bar_slice_c(symbol, startDate, startTime, endDate, endTime, getBSCB) != 0)
            {
                return null;
            }
            return Clone<BarStruct>(barSlices);
        }

        /// <summary>
        /// Allocates 32 pointer-sized slots (256 bytes with 8-byte pointers) for the native string.
        /// Returns "" when the native call reports failure; the buffer is freed either way.
        /// </summary>
        public string get_dominant_future(string future_id_short)
        {
            string dominant = "";
            int ptrSize = Marshal.SizeOf(typeof(IntPtr));
            IntPtr buffer = Marshal.AllocHGlobal(32 * ptrSize);
            if (get_dominant_future_c(future_id_short, buffer) == 0)
            {
                dominant = IntPtrToString(buffer);
            }
            Marshal.FreeHGlobal(buffer);
            return dominant;
        }

        /// <summary>
        /// Keeps only the value slot (idx*3+1) of each triple; names and types are not read, so
        /// those fields stay null.
        /// </summary>
        private static void load_future_contracts_cb(IntPtr[] p, int nLen)
        {
            DataRow row = new DataRow(0);
            for (int idx = 0; idx < nLen; idx++)
            {
                DataField field = new DataField();
                field.value = IntPtrToString(p[idx * 3 + 1]);
                row.fields.Add(field);
            }
            row.ncol = row.fields.Count;
            dataTable.rows.Add(row);
        }

        /// <summary>
        /// Resets dataTable, lets native code fill it through load_future_contracts_cb, and reads
        /// only its first row. Returns an empty array on failure or when no row arrives.
        /// </summary>
        public string[] get_future_contracts(string future_id_short)
        {
            dataTable = new DataTable(0, 0);
            int ret = get_future_contracts_data_field_c(future_id_short, cb);
            string[] contracts = Array.Empty<string>();
            if (ret == 0 && dataTable.rows.Count > 0)
            {
                DataRow row = dataTable.rows[0];
                contracts = new string[row.fields.Count];
                for (int idx = 0; idx < row.fields.Count; idx++)
                {
                    string value = row.fields[idx].value;
                    // Empty values leave their slot null, so the array keeps the native field
                    // count. For example, values "", "X" give [null, "X"].
                    if (value.Length > 0)
                    {
                        contracts[idx] = value;
                    }
                }
            }
            return contracts;
        }

        /// <summary>
        /// Allocates 1024 pointer-sized slots (8192 bytes with 8-byte pointers) for the directory
        /// string. Returns "" if the native call fails.
        /// </summary>
        public string get_instance_dir()
        {
            string dir = "";
            int ptrSize = Marshal.SizeOf(typeof(IntPtr));
            IntPtr buffer = Marshal.AllocHGlobal(1024 * ptrSize);
            if (get_instance_dir_c(buffer) == 0)
            {
                dir = IntPtrToString(buffer);
            }
            Marshal.FreeHGlobal(buffer);
            return dir;
        }

        /// <summary>
        /// Identifies the timer by a new GUID string passed to native code as an unmanaged pointer.
        /// The action and its parameter are stored under that GUID only when the native timer id is
        /// positive, and that id is returned either way.
        /// </summary>
        public int add_timer(int interval, bool immediately_callback, Action<object> act, object param)
        {
            string uuid = Guid.NewGuid().ToString();
            IntPtr uuidPtr = Marshal.StringToHGlobalAnsi(uuid);
            int timerId = add_timer_c(interval, immediately_callback, addTimerCb, uuidPtr);
            if (timerId > 0)
            {
                addTimerCBMap[uuid] = act;
                addTimerCBParamMap[uuid] = param;
            }
            return timerId;
        }

        /// <summary>
        /// Passes the id returned by add_timer to native code. The action and parameter stored for
        /// the timer remain in the maps.
        /// </summary>
        public int cancel_timer(int timerId)
        {
            return cancel_timer_c(timerId);
        }

        /// <summary>
        /// Console flag passed to every porter log call; defaults to true.
        /// </summary>
        public static bool to_console = true;
        /// <summary>
        /// Gate for infolog_c_porter; false by default, and set_debug assigns it.
        /// </summary>
        public static bool log_porter = false;
        /// <summary>
        /// Extra switch for per-tick and per-bar trace text; it still requires log_porter.
        /// </summary>
        public static bool log_tick = false;
        /// <summary>
        /// Maps request ids from nextRequestId to the caller's arg for submit_order and
        /// cancel_order. Cleared at each session begin.
        /// </summary>
        private static Dictionary<string, object> requestIdToArg = new Dictionary<string, object>();
        private static int requestIdCounter = 0;
        /// <summary>
        /// The callback delegates passed to register_callbacks are kept in static fields. This
        /// keeps them reachable, so the garbage collector cannot reclaim one while native code may
        /// still call it.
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
        /// Scratch map filled by get_position_cb during get_positions; its contents are only valid
        /// until the next get_positions call clears it.
        /// </summary>
        private static Dictionary<string, Position> posDict = new Dictionary<string, Position>();
        private static getPositionCB gpositioncb = new getPositionCB(get_position_cb);
        /// <summary>
        /// Shared target of the table callbacks; load_table, load_table1 and get_future_contracts
        /// each replace it before their native call.
        /// </summary>
        private static DataTable dataTable = new DataTable(0, 0);
        private static List<TickStruct> tickSlices = new List<TickStruct>();
        private static List<BarStruct> barSlices = new List<BarStruct>();
        /// <summary>
        /// These two maps are keyed by the same timer GUID and are written together in add_timer.
        /// </summary>
        private static Dictionary<string, Action<object>> addTimerCBMap = new Dictionary<string, Action<object>>();
        private static Dictionary<string, object> addTimerCBParamMap = new Dictionary<string, object>();
        /// <summary>
        /// Called by native code with the GUID pointer given to add_timer. It prints the GUID and
        /// runs the stored action with its stored parameter, but only when both maps contain that
        /// GUID.
        /// </summary>
        private static AddTimerCb addTimerCb = new AddTimerCb((IntPtr init) =>
        {
            string uuid = IntPtrToString(init);
            Console.WriteLine("addTimerCb,uuid=" + uuid);
            if (addTimerCBMap.ContainsKey(uuid) && addTimerCBParamMap.ContainsKey(uuid))
            {
                addTimerCBMap[uuid](addTimerCBParamMap[uuid]);
            }
        });

        /// <summary>
        /// Native tick layout with Pack = 1, so fields follow each other with no padding. Field
        /// order, sizes and the fixed-size string and array lengths must stay in step with the
        /// native struct.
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
            public long open_interest;
            public uint diff_interest;
            public uint trading_date;
            public uint action_date;
            public uint action_time;
            public float pre_close;
            public float pre_settle;
            public long pre_interest;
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
            /// Prints only the first level of the bid/ask arrays, so those arrays must be
            /// populated, as they are after marshalling from native code.
            /// </summary>
            public string toString()
            {
                return $"code={code},price={price},open={open},high={high},low={low},settle_price={settle_price}" +
                       $",upper_limit={upper_limit},lower_limit={lower_limit},total_volume={total_volume},volume={volume}" +
                       $",total_turnover={total_turnover},turn_over={turn_over},open_interest={open_interest}" +
                       $",diff_interest={diff_interest},trading_date={trading_date},action_date={action_date}" +
                       $",action_time={action_time},pre_close={pre_close},pre_settle={pre_settle},pre_interest={pre_interest}" +
                       $",bid_prices[0]={bid_prices[0]},ask_prices[0]={ask_prices[0]},bid_qty[0]={bid_qty[0]},ask_qty[0]={ask_qty[0]}";
            }
        }

        /// <summary>
        /// Native trade-by-trade record; string fields are fixed-width inline buffers, and field
        /// order must match the native layout exactly.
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
                return $"code={code},date={date},time={time},trade_price={trade_price},trade_volume={trade_volume}" +
                       $",ask_order={ask_order},bid_order={bid_order},function_code={function_code},order_kind={order_kind},bs_flag={bs_flag}";
            }
        }

        /// <summary>
        /// Native bar layout, delivered by the bar callback and by get_bar_slice. The field order
        /// matters for marshalling, including the name turover.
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
                return $"code={code},name={name},date={date},time={time},open={open},high={high},low={low},close={close}" +
                       $",pre_close={pre_close},turover={turover},volume={volume},match_items={match_items}" +
                       $",interest={interest},settle={settle},hold={hold},add={add}";
            }
        }

        /// <summary>
        /// Managed order description passed field by field to submit_order_c; strings are
        /// marshalled by the call itself.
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
            /// Copies each string into new HGlobal memory. The returned struct owns those seven
            /// pointers, and whoever receives it must free each one with Marshal.FreeHGlobal.
            /// </summary>
            public OrderRequestC ToOrderRequestC()
            {
                OrderRequestC reqc = new OrderRequestC();
                reqc.acctType = Marshal.StringToHGlobalAnsi(acctType);
                reqc.acct = Marshal.StringToHGlobalAnsi(acct);
                reqc.symbol = Marshal.StringToHGlobalAnsi(symbol);
                reqc.tradeSide = Marshal.StringToHGlobalAnsi(tradeSide);
                reqc.priceType = Marshal.StringToHGlobalAnsi(priceType);
                reqc.price = price;
                reqc.qty = qty;
                reqc.orderParam = Marshal.StringToHGlobalAnsi(orderParam);
                reqc.clOrderNo = Marshal.StringToHGlobalAnsi(clOrderNo);
                return reqc;
            }

            public string toString()
            {
                return $"acctType={acctType},acct={acct},symbol={symbol},tradeSide={tradeSide},priceType={priceType}" +
                       $",price={price},qty={qty},orderParam={orderParam},clOrderNo={clOrderNo}";
            }
        }

        /// <summary>
        /// Managed copy of OrderUpdateDataC with each string pointer resolved; null native pointers
        /// become empty strings through IntPtrToString.
        /// </summary>
        public struct OrderUpdateData
        {
            public string acctType;
            public string acct;
            public string catsAcct;
            public string symbol;
            public int orderQty;
            public float orderPrice;
            public string tradeSide;
            public string orderType;
            public string orderParam;
            public string orderNo;
            public string corrType;
            public string corrID;
            public int filledQty;
            public float avgPrice;
            public int cancelQty;
            public string lastTime;
            public OrderUpdateStatus status;
            public string orderTime;
            public string orderDate;
            public string text;
            public string remarks;
            public string clOrderNo;
            public bool isHistPub;
            public bool isHistPubFinished;
            public string histPubErrCode;
            public string subReqId;
            public long localTs;

            /// <summary>
            /// Value fields are copied as is; pointer fields are read through IntPtrToString, so
            /// the struct holds no native pointers.
            /// </summary>
            public OrderUpdateData(OrderUpdateDataC data)
            {
                acctType = IntPtrToString(data.acctType);
                acct = IntPtrToString(data.acct);
                catsAcct = IntPtrToString(data.catsAcct);
                symbol = IntPtrToString(data.symbol);
                orderQty = data.orderQty;
                orderPrice = data.orderPrice;
                tradeSide = IntPtrToString(data.tradeSide);
                orderType = IntPtrToString(data.orderType);
                orderParam = IntPtrToString(data.orderParam);
                orderNo = IntPtrToString(data.orderNo);
                corrType = IntPtrToString(data.corrType);
                corrID = IntPtrToString(data.corrID);
                filledQty = data.filledQty;
                avgPrice = data.avgPrice;
                cancelQty = data.cancelQty;
                lastTime = IntPtrToString(data.lastTime);
                status = data.status;
                orderTime = IntPtrToString(data.orderTime);
                orderDate = IntPtrToString(data.orderDate);
                text = IntPtrToString(data.text);
                remarks = IntPtrToString(data.remarks);
                clOrderNo = IntPtrToString(data.clOrderNo);
                isHistPub = data.isHistPub;
                isHistPubFinished = data.isHistPubFinished;
                histPubErrCode = IntPtrToString(data.histPubErrCode);
                subReqId = IntPtrToString(data.subReqId);
                localTs = data.localTs;
            }
        }

        /// <summary>
        /// Managed copy of TradeDataC, built in on_trade_cb before the strategy's on_trade runs.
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
            public long localTs;

            public TradeData(TradeDataC data)
            {
                acctType = IntPtrToString(data.acctType);
                acct = IntPtrToString(data.acct);
                symbol = IntPtrToString(data.symbol);
                tradeSide = IntPtrToString(data.tradeSide);
                orderNo = IntPtrToString(data.orderNo);
                tradeNo = IntPtrToString(data.tradeNo);
                quantity = data.quantity;
                price = data.price;
                time = IntPtrToString(data.time);
                tradeType = IntPtrToString(data.tradeType);
                balance = data.balance;
                isHistPub = data.isHistPub;
                isHistPubFinished = data.isHistPubFinished;
                histPubErrCode = IntPtrToString(data.histPubErrCode);
                subReqId = IntPtrToString(data.subReqId);
                localTs = data.localTs;
            }
        }

        /// <summary>
        /// One cell of a loaded table. type comes from the native type code, or from the parsed
        /// digit in load_table_cb; it stays DFT_None when not set.
        /// </summary>
        [Serializable]
        public class DataField
        {
            public string name;
            public string value;
            public DataFieldType type;
        }

        /// <summary>
        /// ncol passed to the constructor is only a starting value; the load callbacks reset it to
        /// fields.Count after filling the row.
        /// </summary>
        [Serializable]
        public class DataRow
        {
            public int ncol;
            public List<DataField> fields;

            public DataRow(int nCol)
            {
                ncol = nCol;
                fields = new List<DataField>();
            }
        }

        /// <summary>
        /// nrow and ncol are set by the load methods after the callbacks finish, not updated as
        /// rows are added.
        /// </summary>
        [Serializable]
        public class DataTable
        {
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
        /// Receives the GUID pointer that add_timer handed to add_timer_c.
        /// </summary>
        public delegate void AddTimerCb(IntPtr init);

        public enum BackTestType : int
        {
            TICK = 0,
            MINUTE = 1,
            DAILY = 2,
        }

        /// <summary>
        /// Same shape as EntrustCB; arg is the request id pointer that on_cancel_cb frees.
        /// </summary>
        public delegate void CancelCB(IntPtr orderNo, bool bSuccess, IntPtr message, IntPtr arg);

        /// <summary>
        /// Filled by get_commodity_info; packed with no padding to match the native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CommodityInfo
        {
            public int multiplier;
            public float ticksize;
            public int lotsize;
            public int minorderqty;
            public CommodityType commodity_type;
        }

        public enum CommodityType : int
        {
            ASHARESTOCK = 0,
            ASHAREINDEXFUTURE = 1,
        }

        /// <summary>
        /// Packed name/value/type record; 20 bytes with 8-byte pointers. init_cb steps through
        /// arrays of it by that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataFieldC
        {
            public IntPtr name;
            public IntPtr value;
            public DataFieldType type;
        }

        /// <summary>
        /// Numeric codes shared with native code; load_table_cb casts a parsed digit straight into
        /// this enum, so 0 to 9 cover every value it can produce.
        /// </summary>
        public enum DataFieldType : int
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
            DFT_Object = 9,
        }

        /// <summary>
        /// Fixed 100-slot inline field array; only the first ncol entries are read by
        /// load_table_cb1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataRowC
        {
            public int ncol;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public DataFieldC[] fields;
        }

        /// <summary>
        /// Inline table with room for 100 rows of 100 fields each; none of the methods in this
        /// class read it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct DataTableC
        {
            public int nrow;
            public int ncol;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
            public DataRowC[] rows;
        }

        /// <summary>
        /// Result callback for submit_order; orderNo and message are native strings, and arg is the
        /// request id pointer freed in on_entrust_cb.
        /// </summary>
        public delegate void EntrustCB(IntPtr orderNo, bool bSuccess, IntPtr message, IntPtr arg);

        /// <summary>
        /// Account funds filled by get_fund; packed layout with two fixed-width strings among the
        /// doubles, so field order must match native code.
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
        /// data points to nLen DataFieldC records; the int result goes back to native code.
        /// </summary>
        public delegate int InitCB(IntPtr data, int nLen);
        public delegate void OnBarCB(BarStruct data);
        public delegate int OnInitCB();
        public delegate void OnTickCB(TickStruct data);
        public delegate void OnTransCB(TransStruct data);

        /// <summary>
        /// Unmanaged form of OrderRequest with string pointers, produced by
        /// OrderRequest.ToOrderRequestC.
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
        /// Native order update passed by value; on_order_cb converts it before calling on_order.
        /// </summary>
        public delegate void OrderUpdateCB(OrderUpdateDataC data);

        /// <summary>
        /// Has no StructLayout attribute, so it uses the C# default of sequential layout with
        /// default packing, unlike the Pack = 1 structs above.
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
            public long localTs;
        }

        /// <summary>
        /// Marshalled as int inside OrderUpdateDataC and copied as is into OrderUpdateData.status.
        /// </summary>
        public enum OrderUpdateStatus : int
        {
            NEW = 0,
            PARTIAL_FILLED = 1,
            FILLED = 2,
            PRARITAL_CANCELED = 3,
            CANCELED = 4,
            REJECTED = 5,
        }

        /// <summary>
        /// Position record filled by get_position and by get_position_cb; packed layout with
        /// fixed-width strings, and symbol is the key used in posDict.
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

        public delegate void ReplayDoneCB();
        public delegate int SessionEndCB(int date);
        public delegate int SessionStartCB(int date);

        /// <summary>
        /// Like OrderUpdateDataC, this struct relies on default sequential layout and holds native
        /// string pointers that TradeData resolves.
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
            public long localTs;
        }

        public delegate void TradeUpdateCB(TradeDataC data);
        public delegate void getBarSliceCB(BarStruct bar);
        /// <summary>
        /// Native code invokes this once per position during get_positions_c.
        /// </summary>
        public delegate void getPositionCB(Position pos);
        public delegate void getTickSliceCB(TickStruct tick);
        /// <summary>
        /// Row callback for load_table and get_future_contracts; the array holds three pointers per
        /// field, read as name, value and type.
        /// </summary>
        public delegate void loadTableCB([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1, SizeConst = 1000)] IntPtr[] p, int nLen);
        /// <summary>
        /// Row callback for load_table1; each call carries one whole row by value.
        /// </summary>
        public delegate void loadTableCB1(DataRowC row);
    }
}
