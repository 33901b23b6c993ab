// Stand-in for HelixToolkit.Wpf's model importer (the package is not served here).
// It reads plain ASCII Wavefront .obj files (v and f lines); any other format throws
// NotSupportedException, which the callers catch before drawing their fallback model.
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf;

public class ModelImporter
{
    public Model3DGroup Load(string path)
    {
        if (!string.Equals(Path.GetExtension(path), ".obj", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Only .obj files can be read: {path}");

        var mesh = new MeshGeometry3D();
        foreach (var line in File.ReadLines(path))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            if (parts[0] == "v" && parts.Length >= 4)
            {
                mesh.Positions.Add(new Point3D(Number(parts[1]), Number(parts[2]), Number(parts[3])));
            }
            else if (parts[0] == "f" && parts.Length >= 4)
            {
                // A face is a fan of triangles; "7/1/3" keeps the vertex index before the first slash,
                // and a negative index counts back from the last vertex read.
                var corners = parts.Skip(1).Select(p => int.Parse(p.Split('/')[0], CultureInfo.InvariantCulture))
                                   .Select(i => i < 0 ? mesh.Positions.Count + i : i - 1).ToArray();
                for (int i = 1; i + 1 < corners.Length; i++)
                {
                    mesh.TriangleIndices.Add(corners[0]);
                    mesh.TriangleIndices.Add(corners[i]);
                    mesh.TriangleIndices.Add(corners[i + 1]);
                }
            }
        }

        var group = new Model3DGroup();
        group.Children.Add(new GeometryModel3D(mesh, new DiffuseMaterial(Brushes.Gray)));
        return group;
    }

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}
