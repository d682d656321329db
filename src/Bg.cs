/*
 * Runs a function on its own background STA thread and returns a Task that completes with the
 * function's result or exception.
 */
using System;
using System.Threading.Tasks;

namespace WinTweak {
    // COM(Shell)을 쓰는 작업을 별도의 STA 스레드에서 실행합니다.
    static class Bg {
        /// <summary>
        /// Each call starts a new thread. An exception from f faults the task instead of ending the
        /// process.
        /// </summary>
        public static Task<T> Run<T>(Func<T> f) {
            var tcs = new TaskCompletionSource<T>();
            var th = new System.Threading.Thread(() => {
                try { tcs.SetResult(f()); } catch (Exception ex) { tcs.SetException(ex); }
            }) { IsBackground = true };
            th.SetApartmentState(System.Threading.ApartmentState.STA);
            th.Start();
            return tcs.Task;
        }
        public static Task Run(Action a) { return Run<bool>(() => { a(); return true; }); }
    }
}
