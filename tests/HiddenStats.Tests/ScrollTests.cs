/*
 * Tests two scrolling features. On the Stats page, the plug-in's scroller disables the native
 * ScrollRect and adds a HiddenStatsBar with a track and handle; the wheel, track presses and
 * handle drags move content.anchoredPosition.y between 0 and the overflow. For the prop and
 * ability lists, an equip or remove call leaves the list at 0 with nothing selected, and within
 * 0.2 seconds the old position and selection return. This relies on a cache of lists that loading
 * a unit rebuilds. EngineLoop steps frames, and Input carries the mouse state read on each step.
 */
using BrabeRen.TabsHiddenStats;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace HiddenStats.Tests
{
    public class ScrollTests
    {
        // ---------------- Stats page scroll (job 6) ----------------

        /// <summary>Opens the Stats page, lets the scroller measure it, and wheels it to the top
        /// (a new scroller starts where the last page was left).</summary>
        private static RectTransform OpenStats(out RectTransform view)
        {
            var s = UnitEditorScene.Build();
            s.statsPage.SpawnStats(s.manager.stats);
            EngineLoop.Step();
            var content = (RectTransform)s.statsPage.contentParent;
            // The viewport is the content's parent, and the ScrollRect sits one level higher, on
            // the viewport's parent.
            view = (RectTransform)content.parent;
            // 1000 notches up is more than any page needs, so the offset clamps to 0 wherever the
            // last page was left.
            Wheel(Centre(view), 1000f);
            return content;
        }

        private static Vector2 Centre(RectTransform rt)
        {
            var c = new Vector3[4];
            // Unity's GetWorldCorners gives bottom-left first and top-right third, so averaging
            // corners 0 and 2 gives the centre.
            rt.GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
        }

        private static void Wheel(Vector2 at, float notches)
        {
            Input.mousePosition = at;
            Input.mouseScrollDelta = new Vector2(0f, notches);
            EngineLoop.Step();
        }

        private static PointerEventData At(float x, float y) => new PointerEventData(EventSystem.current) { position = new Vector2(x, y) };

        [Fact]
        public void WheelOverStatsPageScrollsRowsBySensitivityAndMovesTheBar()
        {
            Host.Load();
            float old = HiddenStatsPlugin.CfgScrollSensitivity.Value;
            HiddenStatsPlugin.CfgScrollSensitivity.Value = 50f;
            try
            {
                var content = OpenStats(out var view);
                // The native ScrollRect is disabled, and the handle starts at the top, at y 0.
                Assert.False(view.parent.GetComponent<ScrollRect>().enabled);
                var handle = (RectTransform)view.Find("HiddenStatsBar").Find("Track").Find("Handle");
                Assert.Equal(0f, handle.anchoredPosition.y);

                // With sensitivity 50, one notch down (-1) moves the content up by 50 and puts the
                // handle below 0.
                Wheel(Centre(view), -1f);
                Assert.Equal(50f, content.anchoredPosition.y);
                Assert.True(handle.anchoredPosition.y < 0f);
            }
            finally { HiddenStatsPlugin.CfgScrollSensitivity.Value = old; }
        }

        [Fact]
        public void OffsetStaysWithinZeroAndMaxAndWheelOutsideThePanelIsIgnored()
        {
            Host.Load();
            var content = OpenStats(out var view);
            Assert.Equal(0f, content.anchoredPosition.y);

            // Rows of 120 plus the scroller's 122 margin, less the 600 high viewport.
            float max = content.childCount * 120f + 122f - view.rect.height;
            Wheel(Centre(view), -1000f);
            Assert.Equal(max, content.anchoredPosition.y);

            // A wheel 1000 units above the centre is outside the viewport, so even 1000 notches up
            // leave the offset at max.
            Wheel(Centre(view) + new Vector2(0f, 1000f), 1000f);
            Assert.Equal(max, content.anchoredPosition.y);
        }

        [Fact]
        public void TrackClickJumpsAndDraggingTheHandleDownScrollsDown()
        {
            Host.Load();
            var content = OpenStats(out var view);
            float max = content.childCount * 120f + 122f - view.rect.height;
            var bar = view.Find("HiddenStatsBar");
            var track = (RectTransform)bar.Find("Track");
            var handle = (RectTransform)track.Find("Handle");
            var c = new Vector3[4];
            track.GetWorldCorners(c);
            float x = (c[0].x + c[2].x) / 2f;

            // Pressing the bar at the track's bottom edge jumps to max and puts the handle at its
            // lowest point, minus the track height less the handle height.
            bar.GetComponent<IPointerDownHandler>().OnPointerDown(At(x, c[0].y));
            EngineLoop.Step();
            Assert.Equal(max, content.anchoredPosition.y);
            Assert.Equal(-(track.rect.height - handle.rect.height), handle.anchoredPosition.y, 2);

            // Pressing at the top edge jumps back to 0.
            bar.GetComponent<IPointerDownHandler>().OnPointerDown(At(x, c[1].y));
            EngineLoop.Step();
            Assert.Equal(0f, content.anchoredPosition.y);

            // Grabbing the handle 10 below the top and dragging 100 further down moves the content
            // by 100 in this scene and puts the handle below 0.
            handle.GetComponent<IPointerDownHandler>().OnPointerDown(At(x, c[1].y - 10f));
            handle.GetComponent<IDragHandler>().OnDrag(At(x, c[1].y - 110f));
            EngineLoop.Step();
            Assert.Equal(100f, content.anchoredPosition.y);
            Assert.True(handle.anchoredPosition.y < 0f);
        }

        [Fact]
        public void FixOverflowScrollOffLeavesTheNativeScrolling()
        {
            Host.Load();
            bool old = HiddenStatsPlugin.CfgFixScroll.Value;
            HiddenStatsPlugin.CfgFixScroll.Value = false;
            try
            {
                var s = UnitEditorScene.Build();
                s.statsPage.SpawnStats(s.manager.stats);
                var view = s.statsPage.contentParent.parent;
                // The lookup is by type name. With the fix off, no scroller is added and the
                // ScrollRect stays enabled.
                Assert.Null(view.GetComponent("HiddenStatsScroller"));
                Assert.True(view.parent.GetComponent<ScrollRect>().enabled);
            }
            finally { HiddenStatsPlugin.CfgFixScroll.Value = old; }
        }

        // ---------------- Kept list scroll (job 9) ----------------

        private static void Call(UnitEditorManager m, string call)
        {
            // Each call gets a fresh CharacterItem. The string picks the overload, and an unknown
            // string makes no call.
            var item = new GameObject("Item").AddComponent<CharacterItem>();
            switch (call)
            {
                case "EquipNewProp": m.EquipNewProp(item); break;
                case "EquipNewProp+data": m.EquipNewProp(item, new PropItemData()); break;
                case "RemoveProp": m.RemoveProp(item); break;
                case "EquipNewAbility": m.EquipNewAbility(item); break;
                case "RemoveAbility": m.RemoveAbility(item); break;
            }
        }

        [Theory]
        [InlineData("EquipNewProp")]
        [InlineData("EquipNewProp+data")]
        [InlineData("RemoveProp")]
        [InlineData("EquipNewAbility")]
        [InlineData("RemoveAbility")]
        public void EquipOrRemoveKeepsTheListScrollAndTheSelection(string call)
        {
            Host.Load();
            var s = UnitEditorScene.Build();
            s.manager.LoadUnit(ScriptableObject.CreateInstance<UnitBlueprint>());
            // Ability calls are checked on the ability list, and prop calls on the prop list.
            var list = call.Contains("Ability") ? s.abilityList : s.propList;
            list.content.anchoredPosition = new Vector2(0f, 700f);
            var picked = new GameObject("Cell", typeof(RectTransform));
            picked.transform.SetParent(list.content, false);
            s.eventSystem.SetSelectedGameObject(picked);

            Call(s.manager, call);
            // Straight after the call the list sits at 0 with nothing selected; 0.2 seconds later
            // both are back.
            Assert.Equal(0f, list.content.anchoredPosition.y);
            Assert.Null(s.eventSystem.currentSelectedGameObject);

            EngineLoop.Run(0.2f);
            Assert.Equal(700f, list.content.anchoredPosition.y);
            Assert.Same(picked, s.eventSystem.currentSelectedGameObject);

            // A second call inside the window holds the list as well...
            Call(s.manager, call);
            EngineLoop.Run(0.2f);
            Assert.Equal(700f, list.content.anchoredPosition.y);

            // ...and after the window the list's own settings come back and the position stays.
            EngineLoop.Run(1f);
            Assert.Equal(700f, list.content.anchoredPosition.y);
            // Elastic is this list's own setting and a null overrideSelection is its resting
            // state; both are back once the hold ends.
            Assert.Equal(ScrollRect.MovementType.Elastic, list.movementType);
            Assert.Null(list.GetComponent<UIAutoScrollRect>().overrideSelection);
        }

        [Fact]
        public void LoadingAUnitRebuildsTheListCacheForANewEditor()
        {
            Host.Load();
            var a = UnitEditorScene.Build();
            a.manager.LoadUnit(ScriptableObject.CreateInstance<UnitBlueprint>());
            Call(a.manager, "EquipNewProp");
            // 1.2 seconds lets the first editor's window close before the second editor is built.
            EngineLoop.Run(1.2f);

            // The cache still holds the first editor's lists, so the new editor's list is missed...
            var b = UnitEditorScene.Build();
            b.propList.content.anchoredPosition = new Vector2(0f, 700f);
            Call(b.manager, "EquipNewProp");
            EngineLoop.Run(1.2f);
            Assert.Equal(0f, b.propList.content.anchoredPosition.y);

            // ...until loading a unit drops it.
            b.manager.LoadUnit(ScriptableObject.CreateInstance<UnitBlueprint>());
            b.propList.content.anchoredPosition = new Vector2(0f, 700f);
            Call(b.manager, "EquipNewProp");
            EngineLoop.Run(0.2f);
            Assert.Equal(700f, b.propList.content.anchoredPosition.y);
        }
    }
}
