using System;
using System.Net;
using System.Threading;
using ConfigLib;
using VideoConverter;

namespace Updater
{
	/// <summary>
	/// Checks in the background, at start and then every CheckEveryMs, whether the update server
	/// named by the "UpdateServerUrl" setting answers. Any HTTP answer counts as reached.
	/// </summary>
	public class UpdaterCore
	{
		private const int CheckEveryMs = 60000;
		private const int TimeoutMs = 5000;

		private readonly Timer _checkTimer;
		private volatile bool _isUnableToConnect = true;

		/// <summary>
		/// True until a check reaches the server, while it cannot, and while no address is set.
		/// </summary>
		public bool IsUnableToConnect => _isUnableToConnect;

		public UpdaterCore()
		{
			_checkTimer = new Timer(_ => Check(), null, 0, CheckEveryMs);
		}

		private void Check()
		{
			var address = ConfigCorewrap._CfgGet("UpdateServerUrl");
			if (string.IsNullOrEmpty(address))
			{
				_isUnableToConnect = true;
				return;
			}

			try
			{
				using (var client = new WebTimeoutClient(TimeoutMs))
				{
					client.DownloadData(address);
				}

				_isUnableToConnect = false;
			}
			catch (Exception e)
			{
				// An HTTP error answer still means the server was reached.
				_isUnableToConnect = (e as WebException)?.Response == null;
			}
		}
	}
}
