// Stand-in for the host CRM platform's API (Terrasoft.Common): localizable strings read from the
// package's resource files. Not the platform itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace Terrasoft.Common
{
	/// <summary>
	/// The resource files Resources/(resource manager).json: per culture name, item name -> text.
	/// </summary>
	public class ResourceStorage
	{
		internal string GetString(string resourceManagerName, string resourceItemName, CultureInfo culture)
		{
			var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources", resourceManagerName + ".json"));
			var cultures = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(json);
			return cultures.GetValueOrDefault(culture.Name)?.GetValueOrDefault(resourceItemName);
		}
	}

	/// <summary>
	/// The host's default culture.
	/// </summary>
	public static class GeneralResourceStorage
	{
		public static CultureInfo DefCulture { get; } = CultureInfo.GetCultureInfo("ru-RU");
	}

	/// <summary>
	/// A resource item's text: Value in the current UI culture, null where that culture has none.
	/// </summary>
	public class LocalizableString
	{
		private readonly ResourceStorage _resourceStorage;
		private readonly string _resourceManagerName;
		private readonly string _resourceItemName;

		public LocalizableString(ResourceStorage resourceStorage, string resourceManagerName, string resourceItemName)
		{
			_resourceStorage = resourceStorage;
			_resourceManagerName = resourceManagerName;
			_resourceItemName = resourceItemName;
		}

		public string Value => GetCultureValue(CultureInfo.CurrentUICulture, false);

		public string GetCultureValue(CultureInfo culture, bool useParentCulture)
		{
			return _resourceStorage.GetString(_resourceManagerName, _resourceItemName, culture);
		}
	}
}
