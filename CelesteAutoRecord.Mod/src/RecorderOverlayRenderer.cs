using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace CelesteAutoRecord.Mod {
    /// <summary>
    /// Draws the recorder HUD on scenes that do not draw HUD entities themselves (the end screen
    /// and the level exit), in screen space like the game HUD.
    /// </summary>
    internal sealed class RecorderOverlayRenderer : Renderer {
        public override void Render(Scene scene) {
            var huds = scene.Entities.OfType<RecorderHud>().Where(hud => hud.Visible).ToArray();
            if (huds.Length == 0) return;
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp,
                DepthStencilState.None, RasterizerState.CullNone, null, Engine.ScreenMatrix);
            foreach (var hud in huds) hud.Render();
            Draw.SpriteBatch.End();
        }
    }
}
