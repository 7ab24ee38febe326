/*
 * Drives the edit controls in code and checks what they show and what they read back. Most tests
 * set FormattedEdit properties in a chosen order and compare Text with Value: setting Value
 * formats the text, setting Text parses it, and later property changes re-render the kept value.
 * The radio button, date picker and check box label tests put their controls on a shown form so
 * that grouping and layout apply, while the other tests use the controls on their own. Anonymous
 * delegates count events to see how often a change is reported.
 */
using System;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.UI
{
    /// <summary>Edits show their value in their format and parse what is typed (run under Xvfb).</summary>
    [TestFixture]
    public class ControlEditTests
    {
        [Test]
        public void FormattedEditShowsValueInFormatWithUnitAndRaisesTextChanged()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                int changes = 0;
                edit.TextChanged += delegate { changes++; };
                // Format is set before Value, so the first text already uses it: under "#.##", 0.5
                // gives "0.5", followed by a space and the wanted unit.
                edit.Format = "#.##";
                edit.WantedUnit = "ohm";
                edit.Value = 0.5;
                Assert.AreEqual("0.5 ohm", edit.Text);
                Assert.Greater(changes, 0);

                // Changing only the format re-renders the kept value, and "#####." has no
                // decimals, so 0.5 rounds to 1.
                edit.Format = "#####.";
                Assert.AreEqual("1 ohm", edit.Text);
            }
        }

        [Test]
        public void FormattedEditChoosesPrefixWhenAskedAndParsesTypedPrefix()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                // With UsePrefix the value is scaled to a prefix: 0.0125 V is 12.5 × 10^-3 V,
                // shown as "12.5 mV".
                edit.UsePrefix = true;
                edit.WantedUnit = "V";
                edit.Value = 0.0125;
                Assert.AreEqual("12.5 mV", edit.Text);

                // A prefix typed without the unit is still read: "3.3 k" gives 3.3 × 1000 = 3300.
                edit.Text = "3.3 k";
                Assert.AreEqual(3300, edit.Value, 1e-9);
                edit.Text = "250 mV";
                Assert.AreEqual(0.25, edit.Value, 1e-12);

                // With ParsePrefix off, a trailing prefix letter makes the text unreadable, so the
                // edit becomes undefined instead of holding 0.002.
                edit.ParsePrefix = false;
                edit.Text = "2m";
                Assert.IsTrue(edit.Undefined);
            }
        }

        [Test]
        public void FormattedEditShowsValueInWantedUnitAndReadsTypedNumberBackIntoValueUnit()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                edit.Format = "#.###";
                edit.UsePrefix = true;
                // ValueUnit is the unit of Value and WantedUnit is the unit shown. Going from per
                // second to per hour multiplies by 3600: -6.4e-8 × 3600 = -2.304e-4, which is
                // shown with the micro prefix as -230.4.
                edit.ValueUnit = "W/s";
                edit.WantedUnit = "W/h";
                edit.Value = -6.4e-8;
                Assert.AreEqual("-230.4 uW/h", edit.Text);

                // Reading goes the other way: 7.2 mW/h is 7.2e-3 / 3600 = 2e-6 in W/s.
                edit.Text = "7.2 mW/h";
                Assert.AreEqual(2e-6, edit.Value, 1e-15);

                // For a wanted unit that has no conversion from W/s, the test expects the stored
                // 2e-6 to be shown unscaled, as 2 u with the new unit.
                edit.WantedUnit = "V";
                Assert.AreEqual("2 uV", edit.Text);
            }
        }

        [Test]
        public void FormattedEditTakesDefaultPrefixForBareNumbers()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                // DefaultPrefix applies both to bare typed numbers and to the shown text: "5" is
                // read as 0.005, and 0.02 is shown as 20 with "m" and no unit, since no unit is
                // set.
                edit.DefaultPrefix = "m";
                edit.Text = "5";
                Assert.AreEqual(0.005, edit.Value, 1e-12);
                edit.Value = 0.02;
                Assert.AreEqual("20 m", edit.Text);
            }
        }

        [Test]
        public void FormattedEditParsesDurationsInSeconds()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                // ParseRelativeTime reads durations as seconds: "1:30" is 60 + 30 = 90 and "2h 5m"
                // is 7200 + 300 = 7500. "weeks" is not accepted, so that text leaves the value
                // undefined.
                edit.ParseRelativeTime = true;
                edit.Text = "1:30";
                Assert.AreEqual(90, edit.Value);
                edit.Text = "2h 5m";
                Assert.AreEqual(7500, edit.Value);
                edit.Text = "2 weeks";
                Assert.IsTrue(edit.Undefined);

                // The format splits seconds into parts: 125 s is 2 minutes and 5 seconds, and
                // "##s" pads the seconds to two digits.
                edit.Format = "##m ##s";
                edit.Value = 125;
                Assert.AreEqual("2m 05s", edit.Text);
            }
        }

        [Test]
        public void FormattedEditIsUndefinedForTextThatIsNoNumber()
        {
            using (FormattedEdit edit = new FormattedEdit())
            {
                // Value starts out defined, so the undefined state after "abc" must come from the
                // failed parse.
                edit.Value = 1;
                edit.Text = "abc";
                Assert.IsTrue(edit.Undefined);
                Assert.IsTrue(double.IsNaN(edit.Value));
                edit.Undefined = true;
                Assert.AreEqual("", edit.Text);
            }
        }

        [Test]
        public void FormattedEditHandsPrefixAndUnitToItsUnitViewer()
        {
            RecordingViewer viewer = new RecordingViewer();
            using (FormattedEdit edit = new FormattedEdit())
            {
                edit.UsePrefix = true;
                edit.ValueUnit = "W";
                // Once a unit viewer is set, the edit's text holds only the number. For 0.004 W
                // the edit shows 4, and "m" and "W" are passed to the viewer.
                edit.SetUnitViewer(viewer);
                edit.Value = 0.004;
                Assert.AreEqual("4", edit.Text);
                Assert.AreEqual("m", viewer.prefix);
                Assert.AreEqual("W", viewer.unit);
            }
        }

        /// <summary>
        /// Implements IUnitViewer by storing the last string it is given, so the test can read what
        /// the edit passed on.
        /// </summary>
        private class RecordingViewer : IUnitViewer
        {
            public string unit, prefix;
            public void SetUnit(string unitStr) { unit = unitStr; }
            public void SetPrefix(string prefixStr) { prefix = prefixStr; }
        }

        [Test]
        public void ReadonlyTaggedRadioButtonKeepsGroupValue()
        {
            using (Form form = new Form())
            {
                // The tags stand for the group's values, and the test reads them back through
                // CheckedTag.
                TaggedRadioButton first = new TaggedRadioButton();
                TaggedRadioButton second = new TaggedRadioButton();
                first.Tag = 0;
                second.Tag = 2;
                form.Controls.Add(first);
                form.Controls.Add(second);
                // The form is shown so that both buttons act as one radio group.
                form.Show();
                first.Checked = true;

                // A click on a read-only button must leave the group's checked button as it was,
                // so the tag stays 0.
                second.Readonly = true;
                second.PerformClick();
                Assert.AreEqual(0, CheckedTag(form));

                second.Readonly = false;
                second.PerformClick();
                Assert.AreEqual(2, CheckedTag(form));
            }
        }

        /// <summary>
        /// Returns the Tag of the first checked TaggedRadioButton among the direct children, or
        /// null when none is checked. Other controls are skipped.
        /// </summary>
        private static object CheckedTag(Control group)
        {
            foreach (Control c in group.Controls)
                if (c is TaggedRadioButton && ((TaggedRadioButton)c).Checked)
                    return c.Tag;
            return null;
        }

        [Test]
        public void DateTimePickerGivesAbsTimeSecondsAndIsUndefinedWhenCleared()
        {
            using (Form form = new Form())
            {
                FormattedDateTimePicker picker = new FormattedDateTimePicker();
                form.Controls.Add(picker);
                form.Show();
                DateTime date = new DateTime(2020, 5, 17, 10, 30, 0);
                // The expected seconds come from AbsTime, so the picker's double value is compared
                // against the same conversion.
                double seconds = GaltaVan.Util.AbsTime.FromDateTime(date).ToDouble();

                // Setting the double value must set the DateTime value and mark the picker as
                // modified.
                picker.setDoubleValue(seconds);
                Assert.AreEqual(date, picker.Value);
                Assert.AreEqual(seconds, picker.getDoubleValue(), 1e-6);
                Assert.IsTrue(picker.Modified);

                picker.Modified = false;
                // Undefined must give NaN as the double value and an invalid AbsTimeValue.
                picker.Undefined = true;
                Assert.IsTrue(double.IsNaN(picker.getDoubleValue()));
                Assert.IsFalse(picker.AbsTimeValue.Valid);
            }
        }

        [Test]
        public void ReadOnlyDateTimePickerTakesBackAChange()
        {
            using (FormattedDateTimePicker picker = new FormattedDateTimePicker())
            {
                DateTime date = new DateTime(2021, 1, 2);
                picker.Value = date;
                picker.ReadOnly = true;
                // The change goes through the Value property declared on DateTimePicker, read by
                // reflection. The read-only picker must return to the date it had before.
                typeof(DateTimePicker).GetProperty("Value").SetValue(picker, date.AddDays(3), null);
                Assert.AreEqual(date, picker.Value);
            }
        }

        [Test]
        public void EditUnitSelectorShowsTheQuantityOfTheChosenUnit()
        {
            using (FormattedEdit edit = new FormattedEdit())
            using (Label label = new Label())
            using (EditUnitSelector selector = new EditUnitSelector())
            {
                selector.Edit = edit;
                selector.QuantityLabel = label;
                // Quantities and units are parallel arrays: the unit at an index belongs to the
                // quantity at the same index, so "l" gives "Volume".
                selector.QuantityStrings = new[] { "Mass", "Volume" };
                selector.UnitStrings = new[] { "g", "l" };
                int changes = 0;
                selector.CurrentUnitChanged += delegate { changes++; };

                selector.CurrentUnit = "l";
                edit.Value = 2;
                Assert.AreEqual("Volume", selector.CurrentQuantity);
                Assert.AreEqual("Volume", label.Text);
                Assert.AreEqual("2 l", edit.Text);
                // Setting the unit it already has raises no second CurrentUnitChanged, so the
                // count stays at 1.
                selector.CurrentUnit = "l";
                Assert.AreEqual(1, changes);
            }
        }

        [Test]
        public void CheckboxLabelTogglesTheCheckBoxLeftOfIt()
        {
            using (Form form = new Form())
            {
                CheckBox box = new CheckBox();
                // The box sits directly left of the label on the same row, while the other box is
                // 40 pixels lower, so only the first box should toggle.
                box.Bounds = new System.Drawing.Rectangle(0, 0, 16, 16);
                CheckBox other = new CheckBox();
                other.Bounds = new System.Drawing.Rectangle(0, 40, 16, 16);
                CheckboxLabel label = new CheckboxLabel();
                label.Bounds = new System.Drawing.Rectangle(16, 0, 60, 16);
                form.Controls.AddRange(new Control[] { other, box, label });
                form.Show();

                // OnClick is protected on Control, so it is invoked by reflection to act as a
                // click on the label.
                typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .Invoke(label, new object[] { EventArgs.Empty });
                Assert.IsTrue(box.Checked);
                Assert.IsFalse(other.Checked);
            }
        }

        [Test]
        public void IPAddressEditGivesPlainAddressOrEmpty()
        {
            using (IPAddressEdit edit = new IPAddressEdit())
            {
                int changes = 0;
                edit.IpAddressChanged += delegate { changes++; };
                // Leading zeros in a part are dropped in IpAddress.
                edit.Text = "192.168.001.10";
                Assert.AreEqual("192.168.1.10", edit.IpAddress);
                // A part above 255, or fewer than four parts, gives an empty address.
                edit.Text = "192.168.1.256";
                Assert.AreEqual("", edit.IpAddress);
                edit.Text = "10.0.0";
                Assert.AreEqual("", edit.IpAddress);
                // Each of the three Text changes raises IpAddressChanged, even though the last two
                // both give an empty address.
                Assert.AreEqual(3, changes);
            }
        }
    }
}
