/*
 * Holds the fixed lookup ids that the activity handlers compare against Guid columns read from
 * entities (statuses, results, types and categories), plus an operation code string.
 */
using System;
using Terrasoft.Core.DB;

namespace ActivityProcessing
{
	public static class Constants
	{
		public const string CanUseTaskControlOperationCode = "Talneren.TaskControl.Use";

		/// <summary>
		/// Status ids are compared against both the current and the previous Status value of an
		/// activity, so handlers can react to transitions such as InWork to Control.
		/// </summary>
		public static class ActivityStatus
		{
			public static Guid Completed = new Guid("4BDBB88F-58E6-DF11-971B-001D60E938C6");
			public static Guid NotStarted = new Guid("384D4B84-58E6-DF11-971B-001D60E938C6");
			public static Guid InWork = new Guid("394D4B84-58E6-DF11-971B-001D60E938C6");
			public static Guid Canceled = new Guid("201CFBA8-58E6-DF11-971B-001D60E938C6");
			public static Guid Control = new Guid("DD8E101D-295E-45E7-BD36-31643FEFB369");
		}

		public static class ActivityResult
		{
			public static Guid Completed = new Guid("632AFDD2-F616-4EA6-87D2-8ED38EED8AFF");
			public static Guid Canceled = new Guid("DBBF0E10-F46B-1410-6598-00155D043204");
		}

		/// <summary>
		/// Every handler that uses these ids acts only when the activity's Type equals Task.
		/// </summary>
		public static class ActivityType
		{
			public static Guid Task = new Guid("FBE0ACDC-CFC0-DF11-B00F-001D60E938C6");
			public static Guid Call = new Guid("E1831DEC-CFC0-DF11-B00F-001D60E938C6");
			public static Guid Email = new Guid("E2831DEC-CFC0-DF11-B00F-001D60E938C6");
		}

		public static class ActivityCategory
		{
			public static Guid Approval = new Guid("2B1A1B42-7A57-4675-ACD8-45426FF2C57A");
			public static Guid Reading = new Guid("4E94B144-112E-4D56-8253-E728324B2BB7");
		}
	}
}
