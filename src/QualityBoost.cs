using System;
using UnityEngine;

namespace Peak4KScreenshot
{
    /// <summary>
    /// Raises the quality settings for a capture. Disposing the returned Restore puts back each
    /// value that Apply changed.
    /// </summary>
    public static class QualityBoost
    {
        private const float LodBiasFactor = 2f;

        public static Restore Apply()
        {
            var restore = new Restore();
            QualitySettings.lodBias *= LodBiasFactor;
            QualitySettings.maximumLODLevel = 0;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            QualitySettings.globalTextureMipmapLimit = 0;
            return restore;
        }

        public sealed class Restore : IDisposable
        {
            private readonly float _lodBias = QualitySettings.lodBias;
            private readonly int _maximumLODLevel = QualitySettings.maximumLODLevel;
            private readonly AnisotropicFiltering _anisotropicFiltering = QualitySettings.anisotropicFiltering;
            private readonly int _globalTextureMipmapLimit = QualitySettings.globalTextureMipmapLimit;

            internal Restore()
            {
            }

            public void Dispose()
            {
                QualitySettings.lodBias = _lodBias;
                QualitySettings.maximumLODLevel = _maximumLODLevel;
                QualitySettings.anisotropicFiltering = _anisotropicFiltering;
                QualitySettings.globalTextureMipmapLimit = _globalTextureMipmapLimit;
            }
        }
    }
}
