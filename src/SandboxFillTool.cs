using System;
using Mafi;
using Mafi.Core.Input;
using Mafi.Core.Terrain;
using Mafi.Core.Terrain.Designation;
using Mafi.Unity.InputControl;
using UnityEngine;

namespace CheatPP
{
    /// <summary>
    /// The fill tool: a left drag over the ground picks a rectangle of tiles, and on release the
    /// game is asked to fulfil the designations in it at once with the product picked in the window.
    /// </summary>
    internal sealed class SandboxFillTool : IUnityInputController
    {
        private readonly TerrainCursor _cursor;
        private Tile2i? _dragStart;

        public SandboxFillTool(TerrainCursor cursor)
        {
            _cursor = cursor;
        }

        public void Activate()
        {
            CheatPPManager.SandboxFillActive = true;
            _dragStart = null;
        }

        public void Deactivate()
        {
            CheatPPManager.SandboxFillActive = false;
            _dragStart = null;
        }

        public bool InputUpdate(InputScheduler inputScheduler)
        {
            if (!_cursor.TryComputeTerrainPosition(out var position)) return false;
            if (Input.GetMouseButtonDown(0))
            {
                _dragStart = position.Xy;
                return true;
            }
            if (_dragStart == null || !Input.GetMouseButtonUp(0)) return false;

            var a = _dragStart.Value;
            var b = position.Xy;
            _dragStart = null;
            var area = new RectangleTerrainArea2i(new Tile2i(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
                new RelTile2i(Math.Abs(a.X - b.X) + 1, Math.Abs(a.Y - b.Y) + 1));
            inputScheduler.ScheduleInputCmd(new QuickFulfillDesignationsCmd(area, CheatPPManager.SandboxFillProduct));
            return true;
        }
    }
}
