/*
 * Checks CreateGroupModel3D on a two-node scene: how vertices are turned into the viewer's axes,
 * how the shared bounding box grows, which nodes are kept, and how colour and opacity reach the
 * material.
 */
using System.Collections.Generic;
using System.Linq;
using Assimp;
using SharpDX;
using Xunit;

namespace GalbeNor.Tests
{
    public class ModelTests
    {
        /// <summary>
        /// Two root children, "N0" and "N1", each with one triangle; both meshes share a material
        /// with no colours or opacity.
        /// </summary>
        private static Scene TwoTriangles()
        {
            var scene = new Scene { RootNode = new Node("root") };
            scene.Materials.Add(new Material());
            for (int i = 0; i < 2; i++)
            {
                var mesh = new Mesh(PrimitiveType.Triangle);
                // Only the first vertex depends on i, so the two meshes differ in positions and
                // bounds while both keep indices 0, 1, 2.
                mesh.Vertices.AddRange(new[] { new Vector3D(i, 2, 3), new Vector3D(4, 5, 6), new Vector3D(-1, 0, 9) });
                mesh.Faces.Add(new Face(new[] { 0, 1, 2 }));
                scene.Meshes.Add(mesh);
                var node = new Node("N" + i, scene.RootNode);
                node.MeshIndices.Add(i);
                scene.RootNode.Children.Add(node);
            }
            return scene;
        }

        [Fact]
        public void CreateGroupModel3DBuildsOneModelPerMesh()
        {
            var bounds = new Utils.BoundingBox();
            var group = Utils.CreateGroupModel3D(TwoTriangles(), bounds);

            Assert.Equal(2, group.Children.Count);
            var geometry = group.Children[1].Geometry;
            // Each vertex (x, y, z) is expected at (x, z, -y). For mesh 1, (1, 2, 3) becomes (1,
            // 3, -2), and (4, 5, 6) becomes (4, 6, -5).
            Assert.Equal(new[] { new Vector3(1, 3, -2), new Vector3(4, 6, -5), new Vector3(-1, 9, 0) }, geometry.Positions);
            Assert.Equal(new[] { 0, 1, 2 }, geometry.Indices);
            // The box spans both meshes after that swap. The minimum takes x -1 and y 3, with z -5
            // from (4, 5, 6). The maximum takes x 4, with y 9 and z 0 from (-1, 0, 9).
            Assert.Equal(new Vector3(-1, 3, -5), bounds.Minimum);
            Assert.Equal(new Vector3(4, 9, 0), bounds.Maximum);
            var material = group.Children[0].Material;
            // With no colours or opacity on the material, diffuse, emissive and ambient all get
            // the same light grey at alpha 0.8.
            Assert.Equal(new Color4(0.9f, 0.9f, 0.9f, 0.8f), material.DiffuseColor);
            Assert.Equal(new Color4(0.9f, 0.9f, 0.9f, 0.8f), material.EmissiveColor);
            Assert.Equal(new Color4(0.9f, 0.9f, 0.9f, 0.8f), material.AmbientColor);
        }

        [Fact]
        public void CreateGroupModel3DKeepsListedNodesWithTheirColourAndOpacity()
        {
            // Only N1 is listed, so N0 is dropped, and N1's colour and opacity are looked up by
            // node name.
            var group = Utils.CreateGroupModel3D(TwoTriangles(), new Utils.BoundingBox(),
                new Dictionary<string, Color4D> { { "N1", new Color4D(1, 0, 0, 0.5f) } },
                new Dictionary<string, float> { { "N1", 0.3f } },
                new List<string> { "N1" });

            var model = group.Children.Single();
            Assert.Equal(new Vector3(1, 3, -2), model.Geometry.Positions[0]);
            // Opacity 0.3 replaces the colour's alpha on diffuse and emissive, while ambient keeps
            // the colour's own alpha of 0.5.
            Assert.Equal(new Color4(1, 0, 0, 0.3f), model.Material.DiffuseColor);
            Assert.Equal(new Color4(1, 0, 0, 0.3f), model.Material.EmissiveColor);
            Assert.Equal(new Color4(1, 0, 0, 0.5f), model.Material.AmbientColor);
        }
    }
}
