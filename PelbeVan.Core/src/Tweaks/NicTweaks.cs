using PelbeVan.Core.Abstractions;
using PelbeVan.Core.Localization;
using PelbeVan.Core.Models;

namespace PelbeVan.Core.Tweaks;

/// <summary>یک ویژگی پیشرفتهٔ درایور کارت شبکه: کلید، مقدار، مقادیر مجاز و بیشینه.</summary>
public sealed record NicProperty(string Keyword, string Value, IReadOnlyList<string> ValidValues, string Max = "");

/// <summary>وضعیت یک کارت شبکه: GUID، نام، توضیح، USB بودن و ویژگی‌ها.</summary>
public sealed record NicState(string Guid, string Name, string Description, bool Usb, IReadOnlyList<NicProperty> Properties);
