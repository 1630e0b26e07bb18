/*
 * Tracks water amounts for a square map in two stores. A dense window array of windowSize squared
 * cells follows the main camera, and a sparse ledger dictionary holds wet cells outside it. When
 * the camera drifts far enough, Update writes the window's wet cells into the ledger and reloads
 * the window at the new origin, taking those cells back out of the ledger. Reads and spawns use
 * the window when the cell lies inside it, and reads otherwise fall back to the ledger. The render
 * texture is only created, released and checked for existence here.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    // The flow is simulated on the GPU; this keeps each cell's amount of water (0 to 1).
    public class WaterManager : MonoBehaviour
    {
        // Both in cells per side; the map is centred on the origin like the heightfield.
        [SerializeField] private int size = 4096;
        [SerializeField] private int windowSize = 64;

        private float[] _window;
        private Vector2Int _windowOrigin;
        private bool _hasWindow;
        private readonly Dictionary<Vector2Int, float> _ledger = new Dictionary<Vector2Int, float>();

        public RenderTexture WaterLedgerTexture { get; private set; }

        private void Awake()
        {
            WaterLedgerTexture = new RenderTexture(new RenderTextureDescriptor(size, size, RenderTextureFormat.RFloat, 0))
            {
                name = "WaterLedger"
            };
            WaterLedgerTexture.Create();
        }

        private void OnDestroy()
        {
            WaterLedgerTexture?.Release();
        }

        private void Update()
        {
            Camera camera = Camera.main;
            if (camera == null)
            {
                return;
            }

            Vector3 position = camera.transform.position;
            // The origin places the camera near the window centre and is clamped so the window
            // stays inside the map. With size 4096 and windowSize 64, a camera at x 10.7 gives 10
            // - 32 = -22, and the allowed range is -2048 to 1984.
            int half = windowSize / 2;
            Vector2Int origin = new Vector2Int(
                Mathf.Clamp(Mathf.FloorToInt(position.x) - half, -size / 2, size / 2 - windowSize),
                Mathf.Clamp(Mathf.FloorToInt(position.z) - half, -size / 2, size / 2 - windowSize));
            // A shift of up to windowSize / 4 cells on each axis, 16 at the default size, keeps
            // the current window. Small camera moves therefore cause no reload.
            if (_hasWindow
                && Mathf.Abs(origin.x - _windowOrigin.x) <= windowSize / 4
                && Mathf.Abs(origin.y - _windowOrigin.y) <= windowSize / 4)
            {
                return;
            }

            if (_hasWindow)
            {
                StoreWindowInLedger();
            }

            // The array is allocated once and reused for every later origin. The first window has
            // nothing to store, so the store step is skipped.
            _window ??= new float[windowSize * windowSize];
            _windowOrigin = origin;
            _hasWindow = true;
            RefreshSimulationWindowFromLedger();
        }

        public bool TryGetWaterWindowBounds(out int minX, out int minZ, out int maxX, out int maxZ)
        {
            minX = _windowOrigin.x;
            minZ = _windowOrigin.y;
            maxX = _windowOrigin.x + windowSize;
            maxZ = _windowOrigin.y + windowSize;
            // The bounds are filled in even before any window exists. The return value says
            // whether they mean anything.
            return _hasWindow;
        }

        public bool SpawnWaterAtCell(Vector2Int cell, float amount01)
        {
            if (!TryGetWindowIndex(cell, out int index))
            {
                return false;
            }

            // Both the added amount and the total are clamped to 0..1. A full cell stays at 1, and
            // a negative amount adds nothing.
            _window[index] = Mathf.Clamp01(_window[index] + Mathf.Clamp01(amount01));
            return true;
        }

        public float GetWaterAtCell(Vector2Int cell)
        {
            if (TryGetWindowIndex(cell, out int index))
            {
                return _window[index];
            }

            return _ledger.TryGetValue(cell, out float amount) ? amount : 0f;
        }

        public bool PrepareLedgerForOvernight()
        {
            if (WaterLedgerTexture == null || !WaterLedgerTexture.IsCreated())
            {
                return false;
            }

            if (_hasWindow)
            {
                StoreWindowInLedger();
            }

            return true;
        }

        public void RefreshSimulationWindowFromLedger()
        {
            if (!_hasWindow)
            {
                return;
            }

            for (int z = 0; z < windowSize; z++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    Vector2Int cell = new Vector2Int(_windowOrigin.x + x, _windowOrigin.y + z);
                    _window[z * windowSize + x] = _ledger.TryGetValue(cell, out float amount) ? amount : 0f;
                    // Removing the cell leaves the window as the only holder of its value while it
                    // is loaded. StoreWindowInLedger writes it back on the next move.
                    _ledger.Remove(cell);
                }
            }
        }

        private void StoreWindowInLedger()
        {
            for (int z = 0; z < windowSize; z++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    float amount = _window[z * windowSize + x];
                    // Dry cells are skipped, which keeps the ledger sparse. Their old entries were
                    // already removed when the window loaded, so a cell that dried out leaves no
                    // ledger entry.
                    if (amount > 0f)
                    {
                        _ledger[new Vector2Int(_windowOrigin.x + x, _windowOrigin.y + z)] = amount;
                    }
                }
            }
        }

        private bool TryGetWindowIndex(Vector2Int cell, out int index)
        {
            int x = cell.x - _windowOrigin.x;
            int z = cell.y - _windowOrigin.y;
            bool inside = _hasWindow && x >= 0 && z >= 0 && x < windowSize && z < windowSize;
            index = inside ? z * windowSize + x : -1;
            return inside;
        }
    }
}
