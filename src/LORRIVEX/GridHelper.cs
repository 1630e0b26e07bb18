/*
 * Draws a heightfield overlay mesh with one material each frame while visible and fades it out
 * after it is hidden. SetVisible(true) re-enables the component and snaps alpha to full.
 * SetVisible(false) only clears the flag, leaving LateUpdate to lower alpha over fadeOutDuration
 * and then disable the component. The other setters write corner colour, target position and
 * height-line values straight to the material.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public class GridHelper : MonoBehaviour
    {
        /// <summary>
        /// Lower limit on the fade divisor, so a zero or negative fadeOutDuration cannot divide by
        /// zero.
        /// </summary>
        private const float MinFadeDuration = .0001f;

        [SerializeField] private Material buildPlanHeightfieldMaterial;
        [SerializeField] private Mesh buildPlanHeightfieldMesh;
        [SerializeField] private float fadeOutDuration = .5f;

        private bool isVisible;
        private float alpha;

        private void Awake()
        {
            // Replaces the mesh bounds with a fixed box at the origin, since Unity uses these
            // bounds to decide whether to cull the drawn mesh.
            Bounds heightfieldBounds = new Bounds(Vector3.zero, new Vector3(2047, 256f, 2047f));
            if (buildPlanHeightfieldMesh != null)
            {
                buildPlanHeightfieldMesh.bounds = heightfieldBounds;
            }

            alpha = 0f;
            isVisible = false;
            ApplyAlpha();
            SetCornerColor(Color.clear);
            SetTargetCornerPos(Vector3.zero);
        }

        private void LateUpdate()
        {
            if (buildPlanHeightfieldMesh == null || buildPlanHeightfieldMaterial == null)
            {
                return;
            }

            if (isVisible)
            {
                if (alpha < 1f)
                {
                    alpha = 1f;
                    ApplyAlpha();
                }
            }
            else if (alpha > 0f)
            {
                // Step is frame time divided by duration: with 0.5 seconds at 60 frames per second
                // alpha drops about 0.033 per frame and reaches zero after 30 frames.
                alpha = Mathf.MoveTowards(alpha, 0f, Time.deltaTime / Mathf.Max(MinFadeDuration, fadeOutDuration));
                ApplyAlpha();
                if (alpha <= 0f)
                {
                    // Fully faded, so the component stops updating until SetVisible(true) turns it
                    // back on.
                    enabled = false;
                    return;
                }
            }

            if (alpha <= 0f)
            {
                return;
            }

            // Keeps only the object's horizontal position; the overlay is always drawn at height
            // zero with no rotation.
            Matrix4x4 drawMatrix = Matrix4x4.TRS(new Vector3(transform.position.x, 0f, transform.position.z), Quaternion.identity, Vector3.one);
            // A null camera draws in all cameras; the overlay casts no shadows but still receives
            // them.
            Graphics.DrawMesh(buildPlanHeightfieldMesh, drawMatrix, buildPlanHeightfieldMaterial, 0, null, 0, null, ShadowCastingMode.Off, true);
        }

        public void OnDisable()
        {
            isVisible = false;
            alpha = 0f;
            if (buildPlanHeightfieldMaterial == null)
            {
                return;
            }

            // Resets the material so stale corner and alpha values do not carry over once drawing
            // stops.
            buildPlanHeightfieldMaterial.SetColor(Constants.cornerColorID, Color.clear);
            buildPlanHeightfieldMaterial.SetVector(Constants.targetCornerPosID, Vector4.zero);
            buildPlanHeightfieldMaterial.SetFloat(Constants.alphaID, 0f);
        }

        public void SetVisible(bool visible)
        {
            if (visible && !enabled)
            {
                enabled = true;
            }

            isVisible = visible;
            if (visible)
            {
                alpha = 1f;
                ApplyAlpha();
            }
        }

        public void SetEnableHeightLines(bool enable)
        {
            if (buildPlanHeightfieldMaterial == null)
            {
                return;
            }
            
            buildPlanHeightfieldMaterial.SetFloat(Constants.enableHeightLinesID, enable ? 1f : 0f);
        }

        public void SetCornerColor(Color cornerColor)
        {
            if (buildPlanHeightfieldMaterial == null)
            {
                return;
            }

            buildPlanHeightfieldMaterial.SetColor(Constants.cornerColorID, cornerColor);
        }

        public void SetTargetCornerPos(Vector3 worldPos)
        {
            if (buildPlanHeightfieldMaterial == null)
            {
                return;
            }

            // W is set to 1 so the position is passed as a point.
            buildPlanHeightfieldMaterial.SetVector(Constants.targetCornerPosID, new Vector4(worldPos.x, worldPos.y, worldPos.z, 1f));
        }

        private void ApplyAlpha()
        {
            if (buildPlanHeightfieldMaterial == null)
            {
                return;
            }

            buildPlanHeightfieldMaterial.SetFloat(Constants.alphaID, alpha);
        }
    }
}
