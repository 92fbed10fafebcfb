using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace ChainmailAndLead
{
    /// <summary>
    /// Quality at the scene: the game is designed for the colour grade, the shadows
    /// and the grass, and the machine that cannot afford them must still play, on the
    /// renderer that needs none of them.
    ///
    /// SSAO sits in the base renderer's pass list, so the renderer is swapped rather
    /// than the pass disabled.
    /// </summary>
    public class SceneQuality : MonoBehaviour
    {
        [SerializeField]
        private Camera gameCamera;

        [SerializeField]
        private Terrain terrain;

        private void Start()
        {
            // Applies the saved quality once now, then again on every quality change.
            Apply();
            GameSettings.Changed += Apply;
        }

        private void OnDestroy()
        {
            // The static event would otherwise keep calling Apply on this destroyed object.
            GameSettings.Changed -= Apply;
        }

        // The pipeline's renderer without SSAO.
        private const int noSsaoRendererIndex = 1;

        private void Apply()
        {
            var high = GameSettings.HighQuality;

            // Index 1 must be the no-SSAO slot in the pipeline asset's renderer list; reordering
            // that list changes what low quality gets.
            var data = gameCamera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = high;
            data.renderShadows = high;

            // -1: the pipeline asset's default renderer.
            data.SetRenderer(high ? -1 : noSsaoRendererIndex);

            // Low quality also drops the terrain's trees and grass.
            terrain.drawTreesAndFoliage = high;
        }
    }
}
