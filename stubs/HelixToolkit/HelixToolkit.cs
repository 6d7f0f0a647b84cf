// Stand-in for HelixToolkit.Wpf.SharpDX, a WPF renderer that is not served and cannot run here.
// It only holds the model data that GalbeNor.Utils.CreateGroupModel3D sets, and renders nothing.
using System.Collections.Generic;
using SharpDX;

namespace HelixToolkit.Wpf.SharpDX
{
    /// <summary>
    /// A group of models.
    /// </summary>
    public class GroupModel3D
    {
        public List<MeshGeometryModel3D> Children { get; } = new List<MeshGeometryModel3D>();
    }

    /// <summary>
    /// One mesh with its material.
    /// </summary>
    public class MeshGeometryModel3D
    {
        public MeshGeometry3D Geometry { get; set; }
        public PhongMaterial Material { get; set; }
    }

    /// <summary>
    /// Vertex positions, triangle indices and normals of a mesh.
    /// </summary>
    public class MeshGeometry3D
    {
        public Vector3Collection Positions { get; set; }
        public IntCollection Indices { get; set; }
        public Vector3Collection Normals { get; set; }
    }

    public class Vector3Collection : List<Vector3>
    {
        public Vector3Collection(IEnumerable<Vector3> items) : base(items)
        {
        }
    }

    public class IntCollection : List<int>
    {
        public IntCollection(IEnumerable<int> items) : base(items)
        {
        }
    }

    /// <summary>
    /// The colours of a mesh's surface.
    /// </summary>
    public class PhongMaterial
    {
        public Color4 DiffuseColor { get; set; }
        public Color4 EmissiveColor { get; set; }
        public Color4 AmbientColor { get; set; }
    }
}
