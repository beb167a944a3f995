using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace LoggingMod
{
    /// <summary>
    /// Block entity for the stick storage.
    ///
    /// Holds a plain count of sticks (no inventory, every stick is fungible)
    /// up to MaxSticks. Renders one stick mesh per SticksPerVisual stored
    /// sticks (at most MaxVisualMeshes), laid out in layers of SticksPerLayer
    /// with a per-stick tilt and yaw.
    ///
    /// The mesh is cached on the visual count and only rebuilt when it
    /// changes (AddSticks/RemoveSticks call MarkDirty(true) to redraw).
    /// </summary>
    public class BEStickStorage : BlockEntity
    {
        public const int MaxSticks = 128;
        const int MaxVisualMeshes = 32;
        const int SticksPerVisual = 4;

        int _stickCount = 0;

        /// <summary>
        /// Current stick count.
        /// </summary>
        public int StickCount => _stickCount;
        public bool IsEmpty => _stickCount == 0;
        public bool IsFull => _stickCount >= MaxSticks;

        // ------------------------------------------------------------------
        // Inventory API
        // ------------------------------------------------------------------

        /// <summary>
        /// Adds up to `amount` sticks (clamped to capacity). Returns the number
        /// actually accepted; caller subtracts it from its held pool.
        /// </summary>
        public int AddSticks(int amount)
        {
            // Negative amounts and a full storage both return 0.
            int space = Math.Min(amount, MaxSticks - _stickCount);
            if (space <= 0) return 0;

            _stickCount += space;
            MarkDirty(true);
            return space;
        }

        /// <summary>
        /// Removes up to `amount` sticks (clamped to current count). Returns
        /// the number actually removed; caller adds it back to its held pool.
        /// </summary>
        public int RemoveSticks(int amount)
        {
            int available = Math.Min(amount, _stickCount);
            // Negative amounts and an empty storage both return 0.
            if (available <= 0) return 0;

            _stickCount -= available;
            MarkDirty(true);
            return available;
        }

        // ------------------------------------------------------------------
        // Serialization
        // ------------------------------------------------------------------

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("stickCount", _stickCount);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            // Not clamped on load, so a stored count above MaxSticks stays as is.
            _stickCount = tree.GetInt("stickCount", 0);
        }

        // ------------------------------------------------------------------
        // Mesh Generation
        // ------------------------------------------------------------------

        /// <summary>
        /// Cached mesh keyed by the visual count (not the stick count).
        /// </summary>
        private volatile MeshData _mesh;
        private int _lastMeshedVisualCount = -1;
        /// <summary>
        /// Static, so the shape is loaded once and shared by every storage block.
        /// </summary>
        private static Shape _stickShape;

        private const float BaseRotationDeg = 0f;

        private const int SticksPerLayer = 6;
        private const float StickSpacing = 0.14f;

        /// <summary>
        /// Scale along Z only; X and Y are kept.
        /// </summary>
        private const float StickFootprintScale = 0.8f;


        /// <summary>
        /// Rounds up, so 1 stick shows one mesh; 128 sticks give 32 meshes, the cap.
        /// </summary>
        private int VisualMeshCount => _stickCount == 0
            ? 0
            : Math.Min(MaxVisualMeshes, (int)Math.Ceiling(_stickCount / (double)SticksPerVisual));

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tess)
        {
            var visualCount = VisualMeshCount;
            if (_mesh == null || _lastMeshedVisualCount != visualCount)
            {
                _mesh = BuildMesh(tess, visualCount);
                _lastMeshedVisualCount = visualCount;
            }
            if (_mesh != null)
                mesher.AddMeshData(_mesh);
            // False keeps the default block mesh from also being drawn.
            return false;
        }

        private MeshData BuildMesh(ITesselatorAPI tess, int visualCount)
        {
            if (visualCount <= 0) return null;

            if (_stickShape == null)
            {
                var asset = Api.Assets.TryGet(new AssetLocation("loggingmod:shapes/storestick.json"), true);
                _stickShape = asset?.ToObject<Shape>();
                if (_stickShape == null) return null;
            }

            tess.TesselateShape(Block, _stickShape, out var stickMesh);
            if (stickMesh == null) return null;

            // Initial capacity guesses 24 vertices and 36 indices per stick; AddMeshData can grow
            // the buffers.
            var bunch = new MeshData(24 * visualCount, 36 * visualCount, false, true, true, true);

            for (int i = 0; i < visualCount; i++)
            {
                var instance = stickMesh.Clone();

                int stickLayer = i / SticksPerLayer;
                int stickIdx = i % SticksPerLayer;
                // The last layer can be partial; its sticks are centred on its own count. Example:
                // 8 meshes leave 2 in layer 1, centred at 0.5.
                int countInLayer = Math.Min(SticksPerLayer, visualCount - stickLayer * SticksPerLayer);
                float startOffsetX = (countInLayer - 1) / 2f;
                // Yaw from -4 to 4 degrees, deterministic per index so rebuilds look identical.
                float yawDeg = ((i * 41) % 9) - 4;
                // Tilt from -90 to 90 degrees, again fixed per index.
                float tiltDeg = (i * 67) % 181 - 90;
                // Example: six sticks sit at offsets -0.35 to 0.35.
                float offsetZ = (stickIdx - startOffsetX) * StickSpacing;
                float layerYOffset = stickLayer * 0.12f;

                instance.Scale(new Vec3f(0.5f, 0.5f, 0.5f), 1f, 1f, StickFootprintScale);
                instance.Rotate(new Vec3f(0.5f, 0.05f, 0.5f), tiltDeg * GameMath.DEG2RAD, 0f, 0f);
                instance.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0f, yawDeg * GameMath.DEG2RAD, 0f);
                instance.Translate(0f, layerYOffset, offsetZ);

                bunch.AddMeshData(instance);
            }

            return bunch;
        }

        /// <summary>
        /// Shows the stored stick count against the capacity.
        /// </summary>
        public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
        {
            base.GetBlockInfo(forPlayer, dsc);
            dsc.AppendLine(Lang.Get("loggingmod:stickstorage-info-count", _stickCount, MaxSticks));
        }
    }
}
