/*
 * Resolves a 3D model for a device through three fallbacks: a file named after the device, then a
 * generic file for its device type, then a built-in gray cube. Callers therefore always get a
 * model back. Each file lookup cleans the name, then probes four folders with three extensions in
 * a fixed order and takes the first file that imports.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace OverlayApp.Services
{
    public class DeviceModelLoader
    {
        /// <summary>
        /// Loads a 3D model based on device model name.
        /// Returns the model or a default cube if not found.
        /// </summary>
        public Model3D LoadDeviceModel(string deviceModel, string deviceType = "handheld")
        {
            // 1. Try exact model name first
            var model = TryLoadModel(deviceModel);
            if (model != null) return model;

            // 2. Try generic device type (e.g., "handheld_generic")
            var genericName = $"{deviceType.ToLowerInvariant()}_generic";
            // The type is lowercased here and cleaned again inside TryLoadModel, so the default
            // "handheld" looks for names like handheld_generic.obj.
            model = TryLoadModel(genericName);
            if (model != null) return model;

            // 3. Fallback to Cube
            return CreateDefaultCube();
        }

        /// <summary>
        /// Returns null instead of throwing when nothing is found or every import fails, which lets
        /// LoadDeviceModel move on to its next fallback.
        /// </summary>
        private Model3D TryLoadModel(string modelName)
        {
            // Sanitize name
            var safeName = SanitizeFileName(modelName);
            AppLogger.Log($"Attempting to load model: '{modelName}' (Safe: '{safeName}')");

            // Search paths
            var basePaths = new[]
            {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Models"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Models"),
                "Assets/Models", // Relative to CWD just in case
                "Data/Models"    // Relative to CWD
            };

            // Folders are the outer loop, so a .stl in the first folder wins over a .3ds in the
            // second. Within one folder, .3ds beats .obj and .obj beats .stl.
            var extensions = new[] { ".3ds", ".obj", ".stl" };

            foreach (var basePath in basePaths)
            {
                AppLogger.Log($"Searching in: {basePath}");
                foreach (var ext in extensions)
                {
                    var path = Path.Combine(basePath, safeName + ext);
                    if (File.Exists(path))
                    {
                        AppLogger.Log($"Found model at: {path}");
                        // A failed import is only logged, and the search continues with the next
                        // extension and folder.
                        try
                        {
                            var importer = new ModelImporter();
                            var model = importer.Load(path);
                            if (model != null)
                            {
                                AppLogger.Log($"Successfully loaded 3D model: {path}");
                                return model;
                            }
                        }
                        catch (Exception ex) 
                        {
                            AppLogger.Log($"Error loading 3D model {path}: {ex.Message}");
                        }
                    }
                }
            }
            
            AppLogger.Log("No model found. Using default cube.");
            return null;
        }

        private Model3D CreateDefaultCube()
        {
            AppLogger.Log("Creating Default Cube");
            var mesh = new MeshGeometry3D();
            
            // Simple cube centered at origin
            // 1.2 units size is decent for overlay
            double s = 0.6;
            
            mesh.Positions = new Point3DCollection
            {
                // Front (Z-)
                new Point3D(-s, -s, -s), new Point3D(s, -s, -s), new Point3D(s, s, -s), new Point3D(-s, s, -s),
                // Back (Z+)
                new Point3D(-s, -s, s), new Point3D(s, -s, s), new Point3D(s, s, s), new Point3D(-s, s, s)
            };

            // Holds 36 indices into the eight shared corners, three per triangle. No normals or
            // texture coordinates are set.
            mesh.TriangleIndices = new Int32Collection
            {
                // Cubes use 2 triangles per face, 6 faces = 12 triangles
                0, 1, 2, 0, 2, 3, // Front
                4, 7, 6, 4, 6, 5, // Back
                0, 4, 5, 0, 5, 1, // Bottom
                1, 5, 6, 1, 6, 2, // Right
                2, 6, 7, 2, 7, 3, // Top
                4, 0, 3, 4, 3, 7  // Left
            };

            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(170, 170, 170)); // Light Gray
            var mat = new DiffuseMaterial(brush);
            return new GeometryModel3D(mesh, mat);
        }

        /// <summary>
        /// Each character that is not a letter or digit becomes one underscore, without collapsing
        /// runs, and the result is lowercased. For example, "ROG Ally" gives "rog_ally" and "A--B"
        /// gives "a__b".
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            System.Text.StringBuilder cleanName = new System.Text.StringBuilder();
            foreach (char c in fileName)
            {
                if (char.IsLetterOrDigit(c))
                    cleanName.Append(c);
                else
                    cleanName.Append('_');
            }
            return cleanName.ToString().ToLowerInvariant();
        }
    }
}
