using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VideoConverter
{
	public static class ProcessService
	{
		/// <summary>
		/// Runs a program hidden, with both streams redirected as UTF-8, and returns its exit code.
		/// It returns null when the program could not start, failed or was cancelled. Each output
		/// line goes to dataReceivedAction, with true for stderr.
		/// </summary>
		public static async Task<int?> RunProgramAsync(
			string fileName,
			string arguments,
			string workingDir,
			CancellationToken cancellationToken = default,
			Action<string, bool> dataReceivedAction = null)
		{
			Process process = null;
			try
			{
				var startInfo = new ProcessStartInfo
				{
					FileName = fileName,
					Arguments = arguments,
					WorkingDirectory = workingDir,
					CreateNoWindow = true,
					StandardOutputEncoding = Encoding.UTF8,
					StandardErrorEncoding = Encoding.UTF8,
					UseShellExecute = false,
					RedirectStandardError = true,
					RedirectStandardOutput = true
				};

				process = Process.Start(startInfo);
				if (process == null)
				{
					return null;
				}

				// The handlers are attached before reading starts, so no early line is lost.
				process.OutputDataReceived += (sender, args) => dataReceivedAction?.Invoke(args.Data, false);
				process.ErrorDataReceived += (sender, args) => dataReceivedAction?.Invoke(args.Data, true);

				process.BeginOutputReadLine();
				process.BeginErrorReadLine();

				// Without this the Exited event is never raised, and the await below would end
				// only on cancellation.
				process.EnableRaisingEvents = true;

				await FromEvent(
					// A program that ended before the handler was added has already raised Exited.
					handler => { process.Exited += handler; if (process.HasExited) handler(process, EventArgs.Empty); },
					handler => process.Exited -= handler,
					cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

				// Exited can come before the last output lines; this waits for them.
				process.WaitForExit();
				var returnCode = process.ExitCode;
				return returnCode;
			}
			catch (TaskCanceledException)
			{
				// Cancellation arrives as TaskCanceledException from the awaited completion
				// source. The process is killed only if it is still running.
				dataReceivedAction?.Invoke("Отмена выполнения процесса", true);
				
				if (process?.HasExited == false)
				{
					process.Kill();
				}
				
				return null;
			}
			catch (Exception exception)
			{
				dataReceivedAction?.Invoke($"Не могу запустить процесс '{fileName}' с параметрами '{arguments}' из папки '{workingDir}'{Environment.NewLine}Подробнее об ошибке:{Environment.NewLine}{exception}", true);
				return null;
			}
			finally
			{
				// Runs on every path, so the process handle is released after exit, kill or
				// failure.
				process?.Dispose();
			}
		}

		/// <summary>
		/// Registers for a given event once and only once, returning
		/// a task that represents receiving the first event. When
		/// the first event arrives, we unregister from the event.
		/// </summary>
		private static async Task FromEvent(
			Action<EventHandler> registerEvent,
			Action<EventHandler> unregisterEvent,
			CancellationToken token)
		{
			var tcs = new TaskCompletionSource<EventArgs>();

			void Handler(object sender, EventArgs args)
			{
				// TrySetResult, so a repeated event cannot throw.
				tcs.TrySetResult(args);
			}

			registerEvent(Handler);
			try
			{
				using (token.Register(() => tcs.TrySetCanceled()))
				{
					// We've registered both to get exit events from the process
					// as well as requests for cancellation. Note that
					// the OperationCanceledException isn't a problem: since it's
					// thrown asynchronously we're no longer in the lexical scope
					// of the using block
					await tcs.Task.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
			finally
			{
				// Unregistering in finally covers both exit and cancellation.
				unregisterEvent(Handler);
			}
		}
	}
}
