/*
 * Models a label element that prints a zero-padded running number with optional text before and
 * after it, plus its font and alignment. Each setting is a toolkit observable field, so the
 * generated properties raise change notifications when a value changes. FormattedValue builds the
 * shown text from CurrentValue, Digits, Prefix and Suffix. UpdateDigitsFromFormat turns the chosen
 * FormatOption text into a Digits count, and Clone copies every setting into a new, offset
 * counter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace JalveDex.Models
{
    /// <summary>
    /// Represents a number-counting label (e.g., 001, 002, 003...)
    /// </summary>
    public partial class CounterLabelObject : LabelObject
    {
        [ObservableProperty]
        private int startValue = 1;

        [ObservableProperty]
        private int currentValue = 1;

        [ObservableProperty]
        private int increment = 1;

        [ObservableProperty]
        private int labelsPerNumber = 1;

        [ObservableProperty]
        private int digits = 3;

        [ObservableProperty]
        private string formatOption = "001 (3 digits)";

        [ObservableProperty]
        private string prefix = "";

        [ObservableProperty]
        private string suffix = "";

        [ObservableProperty]
        private string fontFamily = "Courier New";

        [ObservableProperty]
        private double fontSize = 24;

        [ObservableProperty]
        private bool isBold = true;

        [ObservableProperty]
        private TextAlignmentOption textAlignment = TextAlignmentOption.Center;

        public CounterLabelObject()
        {
            ObjectType = LabelObjectType.Counter;
            Width = 100;
            Height = 40;
        }

        /// <summary>
        /// Gets the formatted counter value (e.g., "001", "002")
        /// </summary>
        public string FormattedValue
        {
            get
            {
                // The "D" format pads with leading zeros to at least Digits characters but never
                // cuts longer numbers. For example, 7 with Digits 3 gives "007", 1234 gives
                // "1234", and -7 gives "-007".
                string value = CurrentValue.ToString($"D{Digits}");
                return Prefix + value + Suffix;
            }
        }

        /// <summary>
        /// Updates digits count based on format option
        /// </summary>
        public void UpdateDigitsFromFormat()
        {
            // Only exact option strings match, and any other text falls back to 3 digits.
            // FormattedValue reads Digits, not FormatOption, so a changed option shows only after
            // this has run. "1 (no padding)" maps to D1, which leaves every non-negative number
            // unpadded.
            Digits = FormatOption switch
            {
                "01 (2 digits)" => 2,
                "001 (3 digits)" => 3,
                "0001 (4 digits)" => 4,
                "00001 (5 digits)" => 5,
                "1 (no padding)" => 1,
                _ => 3
            };
        }

        public override LabelObject Clone()
        {
            // The clone gets a fresh Id and sits 10 units right and down from the source. It keeps
            // CurrentValue as well as StartValue, so the copy continues from the same number.
            return new CounterLabelObject
            {
                Id = Guid.NewGuid().ToString(),
                X = X + 10,
                Y = Y + 10,
                Width = Width,
                Height = Height,
                Rotation = Rotation,
                ZIndex = ZIndex,
                StartValue = StartValue,
                CurrentValue = CurrentValue,
                Increment = Increment,
                LabelsPerNumber = LabelsPerNumber,
                Digits = Digits,
                FormatOption = FormatOption,
                Prefix = Prefix,
                Suffix = Suffix,
                FontFamily = FontFamily,
                FontSize = FontSize,
                IsBold = IsBold,
                TextAlignment = TextAlignment
            };
        }
    }
}
