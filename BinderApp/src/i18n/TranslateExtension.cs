/*
 * Supplies XAML with localized strings by using Text as a key into the app's resource file. The
 * resource manager and culture are chosen on the first lookup and shared by every later one.
 */
using System;
using System.Reflection;
using System.Resources;
using System.Globalization;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace BinderApp.i18n
{
	[ContentProperty("Text")]
	public class TranslateExtension : IMarkupExtension
	{
		const string ResourceId = "BinderApp.i18n.AppResource";

		public string Text { get; set; }

		static ResourceManager resourceManager;
        static CultureInfo CurrentCulture;

        public object ProvideValue(IServiceProvider serviceProvider)
		{
			if (Text == null)
				return null;

			// Culture is picked once, so a culture change after the first lookup has no effect.
			if (resourceManager == null)
			{
                // Spanish and English use the device culture; any other language falls back to the
                // invariant, neutral resources.
                switch (CultureInfo.CurrentCulture.TwoLetterISOLanguageName)
                {
                    case "es":
						CurrentCulture = CultureInfo.CurrentCulture;
					break;
                    case "en":
						CurrentCulture = CultureInfo.CurrentCulture;
					break;
					default:
						CurrentCulture = CultureInfo.InvariantCulture;
					break;
                }
                    resourceManager = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);
			}

            return resourceManager.GetString(Text, CurrentCulture);
		}
	}
}
