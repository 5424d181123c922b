/*
 * Tests how the plug-in changes the save screen's text fields. The description loses its character
 * and line limits, gains one scroll bar and a taller box, and keeps the limit off on later frames.
 * Its wheel scrolling works only over the viewport, and focused fields can show rich-text tags as
 * plain text.
 */
using BrabeRen.TabsHiddenStats;
using Landfall.TABS.UnitEditor;
using TMPro;
using UnityEngine;
using Xunit;

namespace HiddenStats.Tests
{
    public class DescriptionTests
    {
        [Fact]
        public void DescriptionLosesLimitsGetsOneScrollBarAndMoreHeight()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            var field = s.saveScreen.UnitDescriptionField.m_InputField;
            // The limits are set before the screen opens, so the test sees them removed rather
            // than never set.
            field.characterLimit = 400;
            field.lineLimit = 5;
            var box = (RectTransform)s.saveScreen.UnitDescriptionField.transform;
            float boxH = box.rect.height;
            var save = (RectTransform)s.saveScreen.saveButton.transform;

            s.saveScreen.OnEnterSaveScreen();
            s.saveScreen.OnEnterDescription();
            s.saveScreen.SetDescription(new string('x', 1000));

            Assert.Equal(0, field.characterLimit);
            Assert.Equal(0, field.lineLimit);
            Assert.Equal(1000, field.text.Length);
            Assert.NotNull(field.verticalScrollbar);
            int bars = 0;
            // Counting bars by name catches a second bar being added when both the save screen and
            // the description page are entered.
            foreach (Transform c in field.transform) if (c.name == "DescScrollbar") bars++;
            Assert.Equal(1, bars);
            // The save button ends at y -48, matching the box's extra 48.
            Assert.Equal(boxH + 48f, box.rect.height);
            Assert.Equal(-48f, save.anchoredPosition.y);
        }

        [Fact]
        public void UpdateKeepsTheLimitOffAndTheWheelScrollsOnlyOverTheViewport()
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            var field = s.saveScreen.UnitDescriptionField.m_InputField;
            s.saveScreen.OnEnterSaveScreen();

            field.characterLimit = 400;
            // 0.6 seconds of frames gives the per-frame update time to reset a limit set after the
            // screen opened.
            EngineLoop.Run(0.6f);
            Assert.Equal(0, field.characterLimit);

            var corners = new Vector3[4];
            field.textViewport.GetWorldCorners(corners);
            Input.mousePosition = new Vector3((corners[0].x + corners[2].x) * 0.5f, (corners[0].y + corners[2].y) * 0.5f, 0f);
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            EngineLoop.Step();
            // One notch over the viewport centre moves the bar by 0.1, the stub's step per notch.
            Assert.Equal(0.1f, field.verticalScrollbar.value, 3);

            // A notch 10 units beyond the viewport's top-right corner is ignored, so the bar stays
            // at 0.1.
            Input.mousePosition = new Vector3(corners[2].x + 10f, corners[2].y + 10f, 0f);
            Input.mouseScrollDelta = new Vector2(0f, 1f);
            EngineLoop.Step();
            Assert.Equal(0.1f, field.verticalScrollbar.value, 3);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FocusedFieldShowsRichTagsAsText(bool on)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            var field = s.saveScreen.CostInputField.m_InputField;
            field.text = "<b>Knight</b>";
            bool old = HiddenStatsPlugin.CfgShowTagsOnEdit.Value;
            HiddenStatsPlugin.CfgShowTagsOnEdit.Value = on;
            try
            {
                field.OnSelect(null);
                Assert.Equal(!on, field.richText);
                Assert.Equal(!on, field.textComponent.richText);
                // Deselecting turns rich text back on for both the field and its label, whichever
                // way the option is set.
                field.OnDeselect(null);
                Assert.True(field.richText);
                Assert.True(field.textComponent.richText);
            }
            finally { HiddenStatsPlugin.CfgShowTagsOnEdit.Value = old; }
        }
    }
}
