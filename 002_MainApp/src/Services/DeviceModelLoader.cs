/*
 * Resolves a 3D model for a device by trying a model-specific file, then a generic file for the
 * device type, then a built-in grey cube, so the caller always gets a displayable Model3D. Both
 * file attempts go through TryLoadModel. It turns the name into a lowercase stem made only of
 * letters, digits and underscores, probes a fixed list of folders and extensions, and returns the
 * first file the importer reads. Imported geometry is repainted white on both faces.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace MainApp.Services
{
    public class DeviceModelLoader
    {

        /// <summary>
        /// Never returns null: the first non-null file lookup wins, otherwise the cube is built.
        /// deviceType must be non-null because it is lowercased before use; for example "Laptop"
        /// gives the stem "laptop_generic".
        /// </summary>
        public Model3D LoadDeviceModel(string deviceModel, string deviceType = "handheld")
        {
            // 1. Essayer de charger le modèle spécifique par son nom (ex: P13_A18UWA)
            var model = TryLoadModel(deviceModel);
            if (model != null) return model;

            // 2. Essayer avec un préfixe (ex: k210_generic.3ds ou steamdeck_generic.3ds)
            string genericName = deviceType.ToLowerInvariant() + "_generic";
            model = TryLoadModel(genericName);
            if (model != null) return model;

            // 3. Fallback : Cube gris standard
            return CreateDefaultCube();
        }

        /// <summary>
        /// Returns null when no candidate file exists, or when every existing candidate throws or
        /// imports as null. A file that fails is logged and the search continues with the next
        /// extension and folder instead of stopping.
        /// </summary>
        private Model3D? TryLoadModel(string modelName)
        {
            string safeName = SanitizeFileName(modelName);
            AppLogger.Log($"Attempting to load model: '{modelName}' (Safe: '{safeName}')");

            // Dossiers de recherche des modèles
            string[] searchPaths = new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Models"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Models"),
                "Assets/Models",
                "Data/Models"
            };

            // Within each folder the extensions are tried in this order, and folders in the order
            // above: two under the application base directory, then two relative to the current
            // working directory. So "x.3ds" in the first folder beats "x.obj" in that folder and
            // any file in later folders.
            string[] extensions = new[] { ".3ds", ".obj", ".stl" };

            foreach (string searchPath in searchPaths)
            {
                AppLogger.Log($"Searching in: {searchPath}");
                foreach (string ext in extensions)
                {
                    string fullPath = Path.Combine(searchPath, safeName + ext);
                    if (File.Exists(fullPath))
                    {
                        AppLogger.Log($"Found model at: {fullPath}");
                        try
                        {
                            var importer = new ModelImporter();
                            var loadedModel = importer.Load(fullPath);

                            if (loadedModel != null)
                            {
                                AppLogger.Log($"Successfully loaded 3D model: {fullPath}");

                                // Redéfinir les matériaux pour s'assurer qu'ils sont propres.
                                foreach (var child in loadedModel.Children)
                                {
                                    // Only direct children of the imported group are recoloured,
                                    // so nested groups keep the importer's materials. Setting
                                    // BackMaterial as well makes faces visible from behind.
                                    if (child is GeometryModel3D geo)
                                    {
                                        geo.Material = new DiffuseMaterial(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White));
                                        geo.BackMaterial = new DiffuseMaterial(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White));
                                    }
                                }
                                return loadedModel;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppLogger.Log($"Error loading 3D model {fullPath}: {ex.Message}");
                        }
                    }
                }
            }

            AppLogger.Log("No model found. Using default cube.");
            return null;
        }

        /// <summary>
        /// Fallback mesh: eight corners at ±0.6 give a 1.2-unit cube centred on the origin. It is
        /// split into twelve triangles, two per face, and has only a front material.
        /// </summary>
        private Model3D CreateDefaultCube()
        {
            var meshBuilder = new MeshGeometry3D();

            // Vertices d'un cube simple 1.2x1.2x1.2 centré
            meshBuilder.Positions = new Point3DCollection
            {
                new Point3D(-0.6, -0.6, -0.6),
                new Point3D(0.6,  -0.6, -0.6),
                new Point3D(0.6,  0.6, -0.6),
                new Point3D(-0.6, 0.6, -0.6),
                new Point3D(-0.6, -0.6, 0.6),
                new Point3D(0.6,  -0.6, 0.6),
                new Point3D(0.6,  0.6, 0.6),
                new Point3D(-0.6, 0.6, 0.6)
            };

            // Triangles (Faces)
            meshBuilder.TriangleIndices = new Int32Collection
            {
                0, 1, 2, 0, 2, 3, // Front
                4, 7, 6, 4, 6, 5, // Back
                0, 4, 5, 0, 5, 1, // Bottom
                1, 5, 6, 1, 6, 2, // Right
                2, 6, 7, 2, 7, 3, // Top
                4, 0, 3, 4, 3, 7  // Left
            };

            // Matériau gris clair
            var material = new DiffuseMaterial(
                new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(170, 170, 170) // Gris clair
                )
            );

            return new GeometryModel3D(meshBuilder, material);
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with '_' and lowercases the
        /// result, so the length stays the same. For example "P13 A18UWA" becomes "p13_a18uwa" and
        /// "a.b" becomes "a_b". fileName must be non-null.
        /// </summary>
        private string SanitizeFileName(string fileName)
        {
            var safeName = new System.Text.StringBuilder();
            foreach (char c in fileName)
            {
                if (char.IsLetterOrDigit(c))
                {
                    safeName.Append(c);
                }
                else
                {
                    safeName.Append('_');
                }
            }
            return safeName.ToString().ToLowerInvariant();
        }
    }
}
