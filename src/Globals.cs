/*
 * Process-wide services that the sync client reaches as Globals.X: the log, which writes one line
 * per entry to the console, the notification service, which keeps the outstanding error messages
 * for the host, the date format of the log, and the licence exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuaneRen.MP2003.Globals;

namespace QuaneRen.Globals
{
	/// <summary>
	/// Журнал событий: каждая запись - одна строка на консоли.
	/// </summary>
	public static class Log
	{
		/// <summary>
		/// Warning and WARNING are one kind under the two spellings that the callers use.
		/// </summary>
		public enum MessageType { ERROR, MESSAGE, WARNING, Warning = WARNING, Transfer }

		/// <summary>
		/// The event code is written when the source is the log info of MPLogInfoHolder.GetLogInfo;
		/// any other source adds nothing.
		/// </summary>
		public static void Write(string message, MessageType type, object source)
		{
			MPLogInfoHolder info = source as MPLogInfoHolder;
			Console.WriteLine("{0} {1}{2}: {3}", DateTimeHelper.ToLogDate(DateTime.Now), type.ToString().ToUpperInvariant(),
				info != null ? " " + info.EventCode : "", message);
		}

		public static void Write(Exception err, object source)
		{
			Write(err.GetType().Name + ": " + err.Message, MessageType.ERROR, source);
		}

		public static void Write(Exception err)
		{
			Write(err, (object)null);
		}

		public static void Write(Exception err, MessageType type)
		{
			Write(err.GetType().Name + ": " + err.Message, type, null);
		}
	}

	/// <summary>
	/// Хранит сообщения об ошибках, ещё не снятые тем, кто их разместил.
	/// </summary>
	public static class NotifyService
	{
		private static readonly List<Exception> messages = new List<Exception>();

		public static void AddMessage(Exception err)
		{
			lock (messages)
				messages.Add(err);
		}

		public static void DeleteMessage(Exception err)
		{
			lock (messages)
				messages.Remove(err);
		}

		/// <summary>
		/// The outstanding messages, oldest first.
		/// </summary>
		public static Exception[] Messages
		{
			get { lock (messages) return messages.ToArray(); }
		}
	}

	public static class DateTimeHelper
	{
		public static string ToLogDate(DateTime dateTime)
		{
			return dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
		}
	}

	namespace License
	{
		/// <summary>
		/// Raised where processing is not licensed; the sync client only catches it.
		/// </summary>
		[Serializable()]
		public class MPLicenseException : Exception
		{
		}
	}
}
