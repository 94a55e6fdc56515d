/*
 * Models a label element that shows a date, and optionally a time, either as the live clock or as
 * a fixed value. FormattedDateTime reads the settings on every call and builds the display text.
 * Clone copies every setting into a new, offset element.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models
{
    /// <summary>
    /// Represents a date/time label object that displays the current date and time
    /// </summary>
    public partial class DateTimeLabelObject : LabelObject
    {
        [ObservableProperty]
        private string dateFormat = "MM/DD/YYYY";

        [ObservableProperty]
        private bool includeTime = false;

        [ObservableProperty]
        private string timeFormat = "hh:mm tt";

        [ObservableProperty]
        private string fontFamily = "Segoe UI";

        [ObservableProperty]
        private double fontSize = 14;

        [ObservableProperty]
        private bool useCurrentDateTime = true;

        [ObservableProperty]
        private TextAlignmentOption textAlignment = TextAlignmentOption.Center;

        [ObservableProperty]
        private DateTime? fixedDateTime = null;

        public DateTimeLabelObject()
        {
            ObjectType = LabelObjectType.DateTime;
            Width = 150;
            Height = 30;
        }

        /// <summary>
        /// Gets the formatted date string based on current settings
        /// </summary>
        public string FormattedDateTime
        {
            get
            {
                // When UseCurrentDateTime is false but no FixedDateTime is set, the label still
                // falls back to the current time. Because this is evaluated on each read, live
                // labels can change from one read to the next.
                var dateToDisplay = UseCurrentDateTime ? DateTime.Now : (FixedDateTime ?? DateTime.Now);

                // The user-facing patterns are translated into .NET format strings, because in
                // .NET "DD" and "YYYY" are not day and year specifiers. Unknown patterns fall back
                // to month/day/year. "MMM" gives the abbreviated month name of the current
                // culture.
                string dateString = DateFormat switch
                {
                    "MM/DD/YYYY" => dateToDisplay.ToString("MM/dd/yyyy"),
                    "DD/MM/YYYY" => dateToDisplay.ToString("dd/MM/yyyy"),
                    "YYYY-MM-DD" => dateToDisplay.ToString("yyyy-MM-dd"),
                    "Mon DD, YYYY" => dateToDisplay.ToString("MMM dd, yyyy"),
                    _ => dateToDisplay.ToString("MM/dd/yyyy")
                };

                // Unlike DateFormat, TimeFormat goes straight to ToString as a .NET format string.
                // For example, "hh:mm tt" at 15:05 gives "03:05 PM" under an English culture.
                if (IncludeTime)
                    dateString += " " + dateToDisplay.ToString(TimeFormat);

                return dateString;
            }
        }

        public override LabelObject Clone()
        {
            // The clone gets a new Id and is offset by 10 in X and Y. It keeps the live or fixed
            // choice and any fixed value.
            return new DateTimeLabelObject
            {
                Id = Guid.NewGuid().ToString(),
                X = X + 10,
                Y = Y + 10,
                Width = Width,
                Height = Height,
                Rotation = Rotation,
                ZIndex = ZIndex,
                DateFormat = DateFormat,
                IncludeTime = IncludeTime,
                TimeFormat = TimeFormat,
                FontFamily = FontFamily,
                FontSize = FontSize,
                UseCurrentDateTime = UseCurrentDateTime,
                FixedDateTime = FixedDateTime,
                TextAlignment = TextAlignment
            };
        }
    }
}
