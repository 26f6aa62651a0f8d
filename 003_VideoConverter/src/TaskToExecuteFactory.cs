/*
 * Builds a TaskToExecute from a task file. The file's whole text becomes the payload, and the task
 * counts as long running when its name without extension ends with the long-running or concat
 * mark, as in "3.__0_lr.cmd".
 */
using System;
using System.IO;

namespace VideoConverter
{
	public static class TaskToExecuteFactory
	{
		public static TaskToExecute Create(string taskFileName)
		{
			if (string.IsNullOrEmpty(taskFileName))
			{
				throw new ArgumentNullException(nameof(taskFileName));
			}
			var mark = Path.GetFileNameWithoutExtension(taskFileName);
			return new TaskToExecute(taskFileName, File.ReadAllText(taskFileName) , mark.EndsWith(ScriptGenerator.LongRunningTaskMark, StringComparison.Ordinal) 
			                                                                                                 || mark.EndsWith(ScriptGenerator.ConcatTaskMark, StringComparison.Ordinal));
		}
	}
}
