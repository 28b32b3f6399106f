// Part of a plain stand-in for the Revit API (host program, not rebuilt), used to build and test the add-in without Revit.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.DirectContext3D
{
    /// <summary>A server that draws into views (the stand-in never calls it by itself).</summary>
    public interface IDirectContext3DServer
    {
        Guid GetServerId();
        string GetVendorId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetDescription();
        string GetApplicationId();
        string GetSourceId();
        bool UsesHandles();
        bool UseInTransparentPass(View view);
        bool CanExecute(View view);
        Outline GetBoundingBox(View view);
        void RenderScene(View view, DisplayStyle displayStyle);
    }

    public enum VertexFormatBits { PositionColored }

    public enum PrimitiveType { LineList }

    public class VertexPositionColored
    {
        public VertexPositionColored(XYZ position, ColorWithTransparency color) { }

        /// <summary>x, y, z and a packed colour.</summary>
        public static int GetSizeInFloats() => 4;
    }

    /// <summary>Takes the vertices written and keeps nothing: no renderer.</summary>
    public class VertexStreamPositionColored
    {
        internal VertexStreamPositionColored() { }

        public void AddVertex(VertexPositionColored vertex) { }
    }

    public class VertexBuffer
    {
        public VertexBuffer(int sizeInFloats) { }

        public void Map(int sizeInFloats) { }
        public void Unmap() { }
        public VertexStreamPositionColored GetVertexStreamPositionColored() => new VertexStreamPositionColored();
    }

    public class IndexLine
    {
        public IndexLine(int index0, int index1) { }

        public static int GetSizeInShortInts() => 2;
    }

    /// <summary>Takes the lines written and keeps nothing: no renderer.</summary>
    public class IndexStreamLine
    {
        internal IndexStreamLine() { }

        public void AddLine(IndexLine line) { }
    }

    public class IndexBuffer
    {
        public IndexBuffer(int sizeInShortInts) { }

        public void Map(int sizeInShortInts) { }
        public void Unmap() { }
        public IndexStreamLine GetIndexStreamLine() => new IndexStreamLine();
    }

    public class VertexFormat
    {
        public VertexFormat(VertexFormatBits vertexFormatBits) { }
    }

    public class EffectInstance
    {
        public EffectInstance(VertexFormatBits vertexFormatBits) { }
    }

    /// <summary>Draws nothing; counts the flushes.</summary>
    public static class DrawContext
    {
        public static int FlushCount { get; private set; }

        public static void FlushBuffer(VertexBuffer vertexBuffer, int vertexCount, IndexBuffer indexBuffer, int indexCount,
            VertexFormat vertexFormat, EffectInstance effectInstance, PrimitiveType primitiveType, int start, int primitiveCount)
        {
            FlushCount++;
        }
    }
}
