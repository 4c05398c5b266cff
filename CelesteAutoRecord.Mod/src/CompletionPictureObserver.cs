/*
 * Watches the chapter-complete screen's picture through private fields read by reflection. Attach
 * hooks a callback on the renderer's RenderPostUI event. The callback reports whether the slide
 * has finished and the fade is done. Reset unhooks it, and Attach calls Reset first, so at most
 * one hook is live. HasPicture checks whether the area defines a complete-screen atlas, either in
 * its meta or in the screens XML.
 */
using Celeste;
using System;
using System.Reflection;

namespace CelesteAutoRecord.Mod {
    internal sealed class CompletionPictureObserver {
        /// <summary>
        /// A field that is not found stays null. The renderer lookup then makes Attach do nothing,
        /// and a missing flag or fade field makes the callback report false.
        /// </summary>
        private static readonly FieldInfo? RendererField=typeof(AreaComplete).GetField("complete",BindingFlags.Instance|BindingFlags.NonPublic);
        private static readonly FieldInfo? FinishedField=typeof(AreaComplete).GetField("finishedSlide",BindingFlags.Instance|BindingFlags.NonPublic);
        private static readonly FieldInfo? FadeField=typeof(CompleteRenderer).GetField("fadeAlpha",BindingFlags.Instance|BindingFlags.NonPublic);
        private CompleteRenderer? renderer;
        private Action? callback;
        public static bool HasPicture(Session session) {
            var area=AreaData.Get(session);
            if(!string.IsNullOrWhiteSpace(area.Meta?.CompleteScreen?.Atlas)) return true;
            var name=area.CompleteScreenName;
            return !string.IsNullOrEmpty(name) && GFX.CompleteScreensXml?["Screens"]?[name] is { } sprite && !string.IsNullOrWhiteSpace(sprite.GetAttribute("atlas"));
        }
        public void Attach(AreaComplete scene,Action<bool> rendered) {
            Reset();
            if(RendererField?.GetValue(scene) is not CompleteRenderer complete) return;
            renderer=complete;
            // Reports true only when finishedSlide is true and fadeAlpha is at most .001.
            callback=()=>rendered(FinishedField?.GetValue(scene) is true && FadeField?.GetValue(complete) is float fade && fade<=.001f);
            complete.RenderPostUI+=callback;
        }
        public void Reset() {
            if(renderer!=null && callback!=null) renderer.RenderPostUI-=callback;
            renderer=null; callback=null;
        }
    }
}
