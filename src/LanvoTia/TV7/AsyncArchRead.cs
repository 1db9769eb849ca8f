/*
 * Holds the public state of one asynchronous archive read: a State value, progress counters, the
 * last read index, and two parameter sets, one current and one last.
 */
using CommonNamespace;
using Device_TV7_Internal;
namespace LanvoTia.TV7
{
	/// <summary>
	/// Асинхронное чтение архива
	/// </summary>
	internal class AsyncArchRead
    {
        public enum State
        {
            idle = 0,
            read,
            size
        }
		public const int RecordsInOneTime = 15;

		public State _readstate;

		public int _completed,
				   _cnttoreadtotal,
				   _cnttoread;
		/// <summary>
		/// Starts at -1, which is below any array index.
		/// </summary>
		public int 	_lastreadIdx = -1;

		// параметры асинхронного чтения архива
		public CAsyncArchInfo _asyncArchInfo = new CAsyncArchInfo();
		public CAsyncArchInfo _asyncArchInfoLast = new CAsyncArchInfo();

		public AsyncArchRead()
		{
		}
	}
}
