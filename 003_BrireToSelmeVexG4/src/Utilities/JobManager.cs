/*
 * Wraps a Windows job object. The constructor creates an unnamed job and applies an extended limit
 * structure that carries a single basic limit flag. AddProcess then places processes into that
 * job, either by handle or by process id. Close releases the job handle, and Dispose or the
 * finalizer reaches Close through the _disposed guard.
 */
using BrireTo.SelmeVex.LDCommon.Utilities;
using System;

namespace BrireTo.SelmeVex.G4.Utilities
{
	public class JobManager : IDisposable
	{
		private bool _disposed = false;
		private IntPtr _handle;

		public JobManager()
		{
			_handle = WinAPI.CreateJobObject(IntPtr.Zero, null);

			var info = new WinAPI.JOBOBJECT_BASIC_LIMIT_INFORMATION
			{
				LimitFlags = 0x2000
			};

			var extendedInfo = new WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION
			{
				BasicLimitInformation = info
			};

			int length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
			IntPtr extendedInfoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(length);
			System.Runtime.InteropServices.Marshal.StructureToPtr(extendedInfo, extendedInfoPtr, false);

			// If the limits cannot be set, the failure is only logged, and the manager still keeps
			// and uses the job handle.
			if (!WinAPI.SetInformationJobObject(_handle,WinAPI.JobObjectInfoType.ExtendedLimitInformation, extendedInfoPtr, (uint)length))
			{
				var errorMessage = string.Format("Unable to set information.  Error: {0}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
				LogFile.WriteLog("Unable to start job!", errorMessage);
			}
		}

		public bool AddProcess(IntPtr processHandle)
		{
			return WinAPI.AssignProcessToJobObject(_handle, processHandle);
		}

		public bool AddProcess(int processId)
		{
			// Looks up the process and passes its handle to the handle overload; an id with no
			// running process makes GetProcessById throw instead of returning false.
			return AddProcess(System.Diagnostics.Process.GetProcessById(processId).Handle);

		}

		public void Close()
		{
			WinAPI.CloseHandle(_handle);
			_handle = IntPtr.Zero;
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls close the handle only once.
			if (!_disposed)
			{
				Close();
				_disposed = true;
			}
		}

		~JobManager()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
