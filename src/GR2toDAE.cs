/*
 * Reads a GR2 model file named on the command line and prints an axis-aligned box, its midpoint
 * and a radius for each mesh. GetMeshBounds loads the file through LoadGR2 and scans each mesh's
 * primary vertex positions once to find the min and max. It derives the center from those, then
 * hands the vertices to GetRadius, which uses Distance to find the farthest one. Results are
 * collected as Bounds objects holding mutable BoundsVector instances, which the scan updates in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenTK.Mathematics;
using LSLib.Granny.GR2;
using LSLib.Granny.Model;
using LSLib.Granny;
using System.Security.Cryptography;
using GR2toDAE;

public class GR2MeshBounds
{
    public static void Main(string[] args)
    {
        string testpath = "";
        if(args.Length > 0)
        {
            testpath = args[0];
        }

        // Only these two exact casings of the extension are accepted; any other path, or no
        // argument at all, skips straight to the final message.
        if (testpath.EndsWith(".GR2") || testpath.EndsWith(".gr2"))
        {

            List<Bounds> bounds = GetMeshBounds(testpath);

            foreach (Bounds bound in bounds) {
                // Replacing commas with periods keeps the output parseable when the current
                // culture writes decimals with a comma; each mesh's block ends with a pipe line.
                Console.WriteLine("max:" + bound.max.x.ToString().Replace(",", ".") + "," + bound.max.y.ToString().Replace(",", ".") + "," + bound.max.z.ToString().Replace(",", "."));
                Console.WriteLine("min:" + bound.min.x.ToString().Replace(",", ".") + "," + bound.min.y.ToString().Replace(",", ".") + "," + bound.min.z.ToString().Replace(",", "."));
                Console.WriteLine("center:" + bound.center.x.ToString().Replace(",", ".") + "," + bound.center.y.ToString().Replace(",", ".") + "," + bound.center.z.ToString().Replace(",", "."));
                Console.WriteLine("radius:" + bound.radius.ToString().Replace(",", "."));
                Console.WriteLine("id:" + bound.meshID);
                Console.WriteLine("|");
            }
        }
        Console.WriteLine("finished");
    }

    /// <summary>
    /// Prints each mesh's bounds from a fixed path in the current culture's number format, without
    /// the comma replacement Main applies.
    /// </summary>
    public void TestFile()
    {

        Console.WriteLine("Testing...");

        string testpath = @"A:\Melrefen\Documents\DDSTestFiles\outfit3refit.GR2";

        Console.WriteLine("Loading GR2 to root.");

        foreach (Bounds bounds in GetMeshBounds(testpath))
        {
            Console.WriteLine(bounds.meshID + " mesh has bounds:");
            Console.WriteLine("min: (" + bounds.min.x.ToString() + ", " + bounds.min.y.ToString() + ", " + bounds.min.z.ToString() + ")");
            Console.WriteLine("max: (" + bounds.max.x.ToString() + ", " + bounds.max.y.ToString() + ", " + bounds.max.z.ToString() + ")");
            Console.WriteLine("center: (" + bounds.center.x.ToString() + ", " + bounds.center.y.ToString() + ", " + bounds.center.z.ToString() + ")");
            Console.WriteLine("radius: " + bounds.radius.ToString());
            Console.WriteLine("\n");
        }
    }

    public static List<Bounds> GetMeshBounds(string inPath)
    {
        List<Bounds> inBounds = new List<Bounds>();
        Root root = LoadGR2(inPath);

        foreach (Mesh mesh in root.Meshes)
        {
            Bounds bounds = new Bounds();
            // Deduplication runs before both vertex passes, so the box and the radius are read
            // from the same vertex list.
            mesh.PrimaryVertexData.Deduplicate();

            bool first = true;
            foreach (var vertex in mesh.PrimaryVertexData.Vertices)
            {
                if (vertex != null && vertex.Position!=null)
                {
                    // The first usable vertex seeds min and max with two separate objects; sharing
                    // one object would make min updates overwrite max. A mesh with no usable
                    // vertex keeps the zero defaults, giving a center and radius of 0.
                    if (first)
                    {
                        bounds.max = new BoundsVector(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                        bounds.min = new BoundsVector(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                        first = false;
                    }

                    bounds.max.x = Math.Max(bounds.max.x, vertex.Position.X);
                    bounds.max.y = Math.Max(bounds.max.y, vertex.Position.Y);
                    bounds.max.z = Math.Max(bounds.max.z, vertex.Position.Z);

                    bounds.min.x = Math.Min(bounds.min.x, vertex.Position.X);
                    bounds.min.y = Math.Min(bounds.min.y, vertex.Position.Y);
                    bounds.min.z = Math.Min(bounds.min.z, vertex.Position.Z);
                }
            }

            bounds.meshID = mesh.Name;

            // Example: vertices (1,2,3) and (-1,0,5) give max (1,2,5), min (-1,0,3) and center
            // (0,1,4).
            bounds.center.x = (bounds.max.x + bounds.min.x) / 2;
            bounds.center.y = (bounds.max.y + bounds.min.y) / 2;
            bounds.center.z = (bounds.max.z + bounds.min.z) / 2;

            // The radius is measured from the box center, not from a smallest enclosing sphere; in
            // the example both vertices lie sqrt(3), about 1.732, away.
            bounds.radius = GetRadius(mesh.PrimaryVertexData.Vertices, bounds.center);

            inBounds.Add(bounds);
        }

        return inBounds;
    }

    /// <summary>
    /// Returns the largest distance from center to any vertex with a position, skipping null
    /// entries; starting at 0 means an empty list yields 0.
    /// </summary>
    private static float GetRadius(List<Vertex> vertices, BoundsVector center)
    {
        float maxRadius = 0;
        foreach (var vertex in vertices)
        {
            if (vertex != null && vertex.Position != null)
            {
                BoundsVector convertedV = new BoundsVector(vertex.Position.X, vertex.Position.Y, vertex.Position.Z);
                float dist = Distance(convertedV, center);
                if (dist > maxRadius)
                {
                    maxRadius = dist;
                }
            }
        }

        return maxRadius;
    }

    /// <summary>
    /// Euclidean distance, computed in double through Math.Sqrt and narrowed back to float.
    /// </summary>
    private static float Distance(BoundsVector v1, BoundsVector v2)
    {
        float dx = v1.x - v2.x;
        float dy = v1.y - v2.y;
        float dz = v1.z - v2.z;
        return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Fills a new Root from the file and runs PostLoad with the reader's tag. File.OpenRead and
    /// the reader's constructor sit outside the try, so an error opening the path throws to the
    /// caller instead of returning an empty Root.
    /// </summary>
    private static Root LoadGR2(string inPath)
    {

        Root inRoot = new Root();
        using (var stream = File.OpenRead(inPath)) // Where the input GR2 file would be.
        {
            GR2Reader reader = new GR2Reader(stream);
            try
            {
                // A read failure prints its message and gives an empty Root, so no mesh of a
                // partly read file is reported.
                reader.Read(inRoot);

                inRoot.PostLoad(reader.Tag);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                inRoot = new Root();
            }
            stream.Close();
            stream.Dispose();
        }

        return inRoot;
    }
}

/// <summary>
/// Per-mesh result; every vector field starts as its own zero vector, so a mesh without positions
/// still reports zeros rather than null.
/// </summary>
public class Bounds
{
    public GR2toDAE.BoundsVector min = new GR2toDAE.BoundsVector(0f, 0f, 0f);
    public GR2toDAE.BoundsVector max = new GR2toDAE.BoundsVector(0f, 0f, 0f);
    public GR2toDAE.BoundsVector center = new GR2toDAE.BoundsVector(0f, 0f, 0f);
    public float radius = 0f;
    public string meshID = "";
}

namespace GR2toDAE
{
    /// <summary>
    /// Mutable reference type, so code that writes to the fields of a Bounds vector, as
    /// GetMeshBounds does with bounds.center, changes that Bounds' vector directly.
    /// </summary>
    public class BoundsVector
    {
        public float x;
        public float y;
        public float z;

        public BoundsVector(float setX, float setY, float setZ)
        {
            this.x = setX;
            this.y = setY;
            this.z = setZ;
        }
    }
}
