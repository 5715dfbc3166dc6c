// Stand-in for Irrlicht.NET CP (IrrlichtNETCP), the 3D engine and renderer the server was written for.
// It opens no window and draws no pictures: its screen is the console, where GUIFont.Draw writes the
// text it is given when that text changes. It keeps the scene graph, loads text DirectX .x meshes and
// picks points on them through the camera for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace IrrlichtNETCP
{
    /// <summary>
    /// A console-only imitation of the engine. IrrlichtDevice builds a VideoDriver, a
    /// GUIEnvironment, a FileSystem and a SceneManager whose SceneCollisionManager is sized to the
    /// window. Nodes, cameras and selectors share one scene graph in which ToWorld walks up through
    /// the parents, so each TriangleSelector yields its triangles where the node is placed at the
    /// moment a picking ray is tested.
    /// </summary>
    public enum DriverType
    {
        Direct3D9
    }

    public enum MaterialFlag
    {
        Lighting
    }

    public enum MaterialType
    {
        TransparentAlphaChannel,
        TransparentAlphaChannelRef
    }

    public struct Dimension2D
    {
        internal int Width, Height;

        public Dimension2D(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    // sizes and colours of what is drawn: nothing is drawn, so they are not kept
    public struct Dimension2Df
    {
        public Dimension2Df(float width, float height)
        {
        }
    }

    public struct Position2D
    {
        public int X, Y;

        public Position2D(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Rect
    {
        public Position2D UpperLeftCorner, LowerRightCorner;

        public Rect(int x1, int y1, int x2, int y2)
        {
            UpperLeftCorner = new Position2D(x1, y1);
            LowerRightCorner = new Position2D(x2, y2);
        }
    }

    public struct Color
    {
        public Color(int a, int r, int g, int b)
        {
        }
    }

    public struct Vector2D
    {
        public float X, Y;

        public Vector2D(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3D
    {
        public float X, Y, Z;

        public Vector3D(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        internal static Vector3D Add(Vector3D a, Vector3D b)
        {
            return new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        internal static Vector3D Sub(Vector3D a, Vector3D b)
        {
            return new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        internal static Vector3D Mul(Vector3D a, double s)
        {
            return new Vector3D((float)(a.X * s), (float)(a.Y * s), (float)(a.Z * s));
        }

        internal static double Dot(Vector3D a, Vector3D b)
        {
            return (double)a.X * b.X + (double)a.Y * b.Y + (double)a.Z * b.Z;
        }

        internal static Vector3D Cross(Vector3D a, Vector3D b)
        {
            return new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        internal static Vector3D Normalize(Vector3D a)
        {
            return Mul(a, 1.0 / Math.Sqrt(Dot(a, a)));
        }
    }

    public struct Line3D
    {
        internal Vector3D Start, End;
    }

    public struct Triangle3D
    {
        internal Vector3D PointA, PointB, PointC;
    }

    public class Texture
    {
    }

    public class Material
    {
        public float MaterialTypeParam;
    }

    public class Mesh
    {
        internal List<Triangle3D> Triangles = new List<Triangle3D>();
    }

    public class AnimatedMesh
    {
        private Mesh mesh;

        internal AnimatedMesh(Mesh mesh)
        {
            this.mesh = mesh;
        }

        /// <summary>
        /// The frame argument is ignored and the one loaded mesh comes back for any frame, unlike
        /// Irrlicht, whose animated meshes give the mesh for the frame asked for.
        /// </summary>
        public Mesh GetMesh(int frame)
        {
            return mesh;
        }

        // a text DirectX .x file: the vertices and faces of its first Mesh, faces split into triangles
        internal static AnimatedMesh LoadX(string path)
        {
            string text = File.ReadAllText(path);
            string body = text.Substring(text.IndexOf('{', text.IndexOf("Mesh", StringComparison.Ordinal)) + 1);
            string[] tokens = body.Split(new char[] { ' ', '\t', '\r', '\n', ';', ',', '}' }, StringSplitOptions.RemoveEmptyEntries);
            int next = 0;
            Vector3D[] vertices = new Vector3D[int.Parse(tokens[next++])];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3D(ParseFloat(tokens[next++]), ParseFloat(tokens[next++]), ParseFloat(tokens[next++]));
            }
            Mesh mesh = new Mesh();
            int numOfFaces = int.Parse(tokens[next++]);
            for (int i = 0; i < numOfFaces; i++)
            {
                int numOfCorners = int.Parse(tokens[next++]);
                int first = int.Parse(tokens[next]);
                for (int j = 1; j + 1 < numOfCorners; j++)
                {
                    Triangle3D triangle;
                    triangle.PointA = vertices[first];
                    triangle.PointB = vertices[int.Parse(tokens[next + j])];
                    triangle.PointC = vertices[int.Parse(tokens[next + j + 1])];
                    mesh.Triangles.Add(triangle);
                }
                next += numOfCorners;
            }
            return new AnimatedMesh(mesh);
        }

        private static float ParseFloat(string token)
        {
            return float.Parse(token, CultureInfo.InvariantCulture);
        }
    }

    public class SceneNode
    {
        private SceneNode parent;
        private List<SceneNode> children = new List<SceneNode>();
        private Material material = new Material();

        public Vector3D Position { get; set; }
        public Vector3D Rotation { get; set; }
        public Vector3D Scale { get; set; }
        public bool Visible { get; set; }
        public TriangleSelector TriangleSelector { get; set; }

        public SceneNode()
        {
            Scale = new Vector3D(1, 1, 1);
            Visible = true;
        }

        public void AddChild(SceneNode child)
        {
            child.Remove();
            child.parent = this;
            children.Add(child);
        }

        public void Remove()
        {
            if (parent != null)
            {
                parent.children.Remove(this);
                parent = null;
            }
        }

        public void RemoveAll()
        {
            foreach (SceneNode child in children)
            {
                child.parent = null;
            }
            children.Clear();
        }

        // absolute positions are worked out whenever they are asked for (ToWorld)
        public void UpdateAbsolutePosition()
        {
        }

        // how a node is drawn: nothing is drawn, so it is not kept
        public void SetMaterialFlag(MaterialFlag flag, bool value)
        {
        }

        public void SetMaterialType(MaterialType type)
        {
        }

        public void SetMaterialTexture(int layer, Texture texture)
        {
        }

        /// <summary>
        /// The index is ignored and every call gives the node's single Material, unlike Irrlicht,
        /// where each material index of a node has its own.
        /// </summary>
        public Material GetMaterial(int index)
        {
            return material;
        }

        // scale, rotate (degrees, about X, then Y, then Z), move, then the same for each parent
        internal Vector3D ToWorld(Vector3D point)
        {
            double rx = Rotation.X * Math.PI / 180, ry = Rotation.Y * Math.PI / 180, rz = Rotation.Z * Math.PI / 180;
            double x = point.X * Scale.X, y = point.Y * Scale.Y, z = point.Z * Scale.Z, t;
            t = y * Math.Cos(rx) - z * Math.Sin(rx); z = y * Math.Sin(rx) + z * Math.Cos(rx); y = t;
            t = x * Math.Cos(ry) + z * Math.Sin(ry); z = z * Math.Cos(ry) - x * Math.Sin(ry); x = t;
            t = x * Math.Cos(rz) - y * Math.Sin(rz); y = x * Math.Sin(rz) + y * Math.Cos(rz); x = t;
            Vector3D world = new Vector3D((float)x + Position.X, (float)y + Position.Y, (float)z + Position.Z);
            return parent == null ? world : parent.ToWorld(world);
        }
    }

    public class CameraSceneNode : SceneNode
    {
        public float FarValue { get; set; }
        public float FOV { get; set; }
        public Vector3D Target { get; set; }

        public CameraSceneNode()
        {
            FarValue = 3000;
            FOV = (float)(Math.PI / 2.5);
            Target = new Vector3D(0, 0, 100);
        }
    }

    public class AnimatedMeshSceneNode : SceneNode
    {
    }

    public class BillboardSceneNode : SceneNode
    {
    }

    public class TriangleSelector
    {
        private Mesh mesh;
        private SceneNode node;

        internal TriangleSelector(Mesh mesh, SceneNode node)
        {
            this.mesh = mesh;
            this.node = node;
        }

        // the mesh's triangles where the node places them now
        internal IEnumerable<Triangle3D> GetTriangles()
        {
            foreach (Triangle3D local in mesh.Triangles)
            {
                Triangle3D triangle;
                triangle.PointA = node.ToWorld(local.PointA);
                triangle.PointB = node.ToWorld(local.PointB);
                triangle.PointC = node.ToWorld(local.PointC);
                yield return triangle;
            }
        }

        // drops the caller's reference; the scene node that holds the selector keeps it
        public void Dispose()
        {
        }
    }

    public class SceneCollisionManager
    {
        private Dimension2D screenSize;

        internal SceneCollisionManager(Dimension2D screenSize)
        {
            this.screenSize = screenSize;
        }

        // from the camera through that pixel, as far as the camera sees
        public Line3D GetRayFromScreenCoordinates(Position2D position, CameraSceneNode camera)
        {
            Vector3D forward = Vector3D.Normalize(Vector3D.Sub(camera.Target, camera.Position));
            Vector3D right = Vector3D.Normalize(Vector3D.Cross(new Vector3D(0, 1, 0), forward));
            Vector3D up = Vector3D.Cross(forward, right);
            double tanHalfFov = Math.Tan(camera.FOV / 2.0);
            double aspect = (double)screenSize.Width / screenSize.Height;
            double screenX = 2.0 * position.X / screenSize.Width - 1.0;
            double screenY = 1.0 - 2.0 * position.Y / screenSize.Height;
            Vector3D direction = Vector3D.Add(forward, Vector3D.Add(
                Vector3D.Mul(right, screenX * tanHalfFov * aspect), Vector3D.Mul(up, screenY * tanHalfFov)));
            Line3D ray;
            ray.Start = camera.Position;
            ray.End = Vector3D.Add(ray.Start, Vector3D.Mul(Vector3D.Normalize(direction), camera.FarValue));
            return ray;
        }

        // the nearest point where the ray meets one of the selector's triangles
        public bool GetCollisionPoint(Line3D ray, TriangleSelector selector, out Vector3D collisionPoint, out Triangle3D collisionTriangle)
        {
            Vector3D direction = Vector3D.Sub(ray.End, ray.Start);
            double nearest = double.MaxValue;
            collisionPoint = new Vector3D();
            collisionTriangle = new Triangle3D();
            foreach (Triangle3D triangle in selector.GetTriangles())
            {
                Vector3D edge1 = Vector3D.Sub(triangle.PointB, triangle.PointA);
                Vector3D edge2 = Vector3D.Sub(triangle.PointC, triangle.PointA);
                Vector3D p = Vector3D.Cross(direction, edge2);
                double determinant = Vector3D.Dot(edge1, p);
                if (Math.Abs(determinant) < 1e-12)
                {
                    continue;
                }
                Vector3D s = Vector3D.Sub(ray.Start, triangle.PointA);
                double u = Vector3D.Dot(s, p) / determinant;
                Vector3D q = Vector3D.Cross(s, edge1);
                double v = Vector3D.Dot(direction, q) / determinant;
                double t = Vector3D.Dot(edge2, q) / determinant;
                if (u < 0 || v < 0 || u + v > 1 || t < 0 || t > 1 || t >= nearest)
                {
                    continue;
                }
                nearest = t;
                collisionPoint = Vector3D.Add(ray.Start, Vector3D.Mul(direction, t));
                collisionTriangle = triangle;
            }
            return nearest <= 1;
        }
    }

    public class SceneManager
    {
        private Dictionary<string, AnimatedMesh> meshes = new Dictionary<string, AnimatedMesh>();

        public SceneNode RootSceneNode { get; private set; }
        public CameraSceneNode ActiveCamera { get; private set; }
        public SceneCollisionManager CollisionManager { get; private set; }

        internal SceneManager(Dimension2D screenSize)
        {
            RootSceneNode = new SceneNode();
            CollisionManager = new SceneCollisionManager(screenSize);
        }

        public CameraSceneNode AddCameraSceneNode(SceneNode parent)
        {
            CameraSceneNode camera = new CameraSceneNode();
            (parent ?? RootSceneNode).AddChild(camera);
            ActiveCamera = camera;
            return camera;
        }

        /// <summary>
        /// The mesh argument is not kept, so the node has no geometry of its own, while in Irrlicht
        /// the node shows that mesh; picking here works only through a selector built from the
        /// mesh.
        /// </summary>
        public AnimatedMeshSceneNode AddAnimatedMeshSceneNode(AnimatedMesh mesh)
        {
            AnimatedMeshSceneNode node = new AnimatedMeshSceneNode();
            RootSceneNode.AddChild(node);
            return node;
        }

        /// <summary>
        /// Size and id are ignored, and a null parent throws here, while Irrlicht puts the
        /// billboard under the root node when parent is null.
        /// </summary>
        public BillboardSceneNode AddBillboardSceneNode(SceneNode parent, Dimension2Df size, int id)
        {
            BillboardSceneNode node = new BillboardSceneNode();
            parent.AddChild(node);
            return node;
        }

        /// <summary>
        /// Only text .x files are read here, whatever the extension, unlike Irrlicht, which chooses
        /// a loader by file type.
        /// </summary>
        public AnimatedMesh GetMesh(string path)
        {
            return Files.Load(meshes, path, AnimatedMesh.LoadX);
        }

        /// <summary>
        /// No octree is built and minimalPolysPerNode is ignored, so GetCollisionPoint tests every
        /// triangle of the mesh in turn.
        /// </summary>
        public TriangleSelector CreateOctTreeTriangleSelector(Mesh mesh, SceneNode node, int minimalPolysPerNode)
        {
            return new TriangleSelector(mesh, node);
        }

        /// <summary>
        /// Draws nothing, where Irrlicht renders every visible node.
        /// </summary>
        public void DrawAll()
        {
        }
    }

    public class VideoDriver
    {
        private Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        private int framesThisSecond;
        private int secondStart = Environment.TickCount;

        public string Name
        {
            // A fixed name in place of the driver name that Irrlicht reports.
            get { return "IrrlichtNETCP stand-in"; }
        }

        // the frames drawn in the last whole second
        public int FPS { get; private set; }

        public Texture GetTexture(string path)
        {
            // Any existing file gives an empty Texture without being read, where Irrlicht decodes
            // the image.
            return Files.Load(textures, path, delegate(string fullPath) { return new Texture(); });
        }

        public bool BeginScene(bool backBuffer, bool zBuffer, Color color)
        {
            // Nothing is cleared and success is always reported, where Irrlicht clears the buffers
            // to the colour and can fail.
            return true;
        }

        public bool EndScene()
        {
            framesThisSecond++;
            if (Environment.TickCount - secondStart >= 1000)
            {
                FPS = framesThisSecond;
                framesThisSecond = 0;
                secondStart = Environment.TickCount;
            }
            return true;
        }

        public void Draw2DImage(Texture image, Position2D destination, Color color, bool useAlpha)
        {
        }

        public void Draw2DImage(Texture image, Position2D destination, Rect source, Color color, bool useAlpha)
        {
        }

        public void Draw2DImage(Texture image, Rect destination, Rect source, Color color, bool useAlpha)
        {
        }

        public void Draw2DRectangle(Rect rectangle, Color color)
        {
        }
    }

    public class GUIFont
    {
        private Dictionary<string, string> lastTexts = new Dictionary<string, string>();

        // the console is the screen: the text goes to standard output when it changes at that position
        public void Draw(string text, Position2D position, Color color, bool hcenter, bool vcenter)
        {
            string key = position.X + "," + position.Y;
            string lastText;
            if (!lastTexts.TryGetValue(key, out lastText) || lastText != text)
            {
                lastTexts[key] = text;
                Console.WriteLine(text);
            }
        }
    }

    public class GUIEnvironment
    {
        private Dictionary<string, GUIFont> fonts = new Dictionary<string, GUIFont>();

        public GUIFont GetFont(string path)
        {
            return Files.Load(fonts, path, delegate(string fullPath) { return new GUIFont(); });
        }
    }

    public class FileSystem
    {
        public string WorkingDirectory
        {
            set { Directory.SetCurrentDirectory(value); }
        }
    }

    public class IrrlichtDevice
    {
        private bool isClosed;

        public VideoDriver VideoDriver { get; private set; }
        public SceneManager SceneManager { get; private set; }
        public GUIEnvironment GUIEnvironment { get; private set; }
        public FileSystem FileSystem { get; private set; }
        public string WindowCaption { get; set; }

        public bool WindowActive
        {
            // Always true here, where Irrlicht reports whether its window is active.
            get { return true; }
        }

        public IrrlichtDevice(DriverType type, Dimension2D windowSize, int bits, bool fullscreen,
            bool stencilBuffer, bool vsync, bool antiAlias, IntPtr windowHandle)
        {
            VideoDriver = new VideoDriver();
            SceneManager = new SceneManager(windowSize);
            GUIEnvironment = new GUIEnvironment();
            FileSystem = new FileSystem();
        }

        /// <summary>
        /// No window events are handled here, so only Close ends the loop, while Irrlicht also
        /// stops when its window is closed.
        /// </summary>
        public bool Run()
        {
            return !isClosed;
        }

        public void Close()
        {
            isClosed = true;
        }
    }

    // files are loaded once a path; a file that is not there gives null
    internal static class Files
    {
        internal static T Load<T>(Dictionary<string, T> cache, string path, Func<string, T> load) where T : class
        {
            string fullPath = Path.GetFullPath(path);
            T item;
            if (!cache.TryGetValue(fullPath, out item) && File.Exists(fullPath))
            {
                item = load(fullPath);
                cache[fullPath] = item;
            }
            return item;
        }
    }
}
