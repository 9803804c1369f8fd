// Stand-in for LSLib's Granny 2 reader, written for GR2toDAE.cs from the format facts in shared/GR2-FORMAT.md.
// It reads uncompressed little-endian .gr2 files with 32- or 64-bit pointers (versions 6 and 7) as far as
// each mesh's name and vertex positions; a compressed or big-endian file is refused with an exception.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenTK.Mathematics;
using LSLib.Granny.Model;

namespace LSLib.Granny.GR2
{
    public class GR2Reader
    {
        private static readonly string[] Signatures32 = { "29DE6CC0BAA4532B25F5B7A5F666E2EE", "29753182BA021177253A602FF66A8C2E", "B867B0CAF86DB10F84728C7E5E19001E" };
        private static readonly string[] Signatures64 = { "E59B495E6F631F141E13EBA990BEEDC4", "E52F4AE16FC28AEE1ED2B44C90D755AF" };

        private readonly Stream stream;
        private byte[] data;
        private int pointerSize;

        public uint Tag;

        public GR2Reader(Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Only each mesh's Name and vertex Positions reach the Root in this stub, whereas LSLib's
        /// own reader fills in the whole loaded object tree, including skeletons, models, the other
        /// vertex components and index data.
        /// </summary>
        public void Read(Root root)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            data = copy.ToArray();

            string signature = Convert.ToHexString(data.Take(16).ToArray());
            if (Signatures32.Contains(signature)) pointerSize = 4;
            else if (Signatures64.Contains(signature)) pointerSize = 8;
            else if (signature.StartsWith("0E") || signature.StartsWith("31")) throw new NotSupportedException("Big-endian GR2 files are not supported.");
            else throw new InvalidDataException("Not a Granny 2 file: unknown signature.");

            Tag = (uint)U(0x44);
            int headers = 0x20 + U(0x2C);
            var sections = new int[U(0x30)];
            for (int i = 0; i < sections.Length; i++)
            {
                int compression = U(headers + i * 44);
                // A compressed section is refused with an exception in this stub, whereas LSLib
                // decompresses such sections before reading them.
                if (compression != 0)
                {
                    throw new NotSupportedException("GR2 section " + i + " is compressed (format " + compression + "); only uncompressed files are read.");
                }
                sections[i] = U(headers + i * 44 + 4);
            }

            // Each relocation (field offset, target section, target offset) fills in one pointer with a file offset.
            for (int i = 0; i < sections.Length; i++)
            {
                int table = U(headers + i * 44 + 28);
                for (int j = 0; j < U(headers + i * 44 + 32); j++)
                {
                    int entry = table + j * 12;
                    BitConverter.TryWriteBytes(data.AsSpan(sections[i] + U(entry)), sections[U(entry + 4)] + U(entry + 8));
                }
            }

            var (meshes, meshType) = Find(sections[U(0x34)] + U(0x38), sections[U(0x3C)] + U(0x40), "Meshes");
            for (int k = 0; k < U(meshes); k++)
            {
                int mesh = U(U(meshes + 4) + k * pointerSize);
                var item = new Mesh { Name = Str(U(Find(meshType, mesh, "Name").at)), PrimaryVertexData = new VertexData() };
                var (vertexData, vertexDataType) = Find(meshType, mesh, "PrimaryVertexData");
                int vertices = Find(vertexDataType, U(vertexData), "Vertices").at;
                int vertexType = U(vertices), count = U(vertices + pointerSize);
                if (count > 0)
                {
                    int stride = Size(vertexType), position = Find(vertexType, U(vertices + pointerSize + 4), "Position").at;
                    for (int i = 0; i < count; i++, position += stride)
                    {
                        item.PrimaryVertexData.Vertices.Add(new Vertex { Position = new Vector3(F(position), F(position + 4), F(position + 8)) });
                    }
                }
                root.Meshes.Add(item);
            }
        }

        // Walks a struct type's member definitions from the struct at `at` to the member named, and returns
        // its address and its own type; with no name it walks to the end, so `at` grows by the struct's size.
        private (int at, int definition) Find(int type, int at, string name)
        {
            int member = type;
            for (; U(member) != 0 && Str(U(member + 4)) != name; member += 20 + 3 * pointerSize)
            {
                at += MemberSize(member);
            }
            if (name != null && U(member) == 0)
            {
                throw new InvalidDataException("GR2 member " + name + " not found.");
            }
            return (at, U(member + 4 + pointerSize));
        }

        private int Size(int type) => Find(type, 0, null).at;

        private int MemberSize(int member)
        {
            int type = U(member);
            int size = type switch
            {
                1 => Size(U(member + 4 + pointerSize)),
                2 or 8 or 22 => pointerSize,
                3 or 4 => 4 + pointerSize,
                5 => 2 * pointerSize,
                7 => 2 * pointerSize + 4,
                9 => 68,
                10 or 19 or 20 => 4,
                >= 11 and <= 14 => 1,
                >= 15 and <= 18 or 21 => 2,
                _ => throw new InvalidDataException("Unknown GR2 member type " + type + "."),
            };
            return size * Math.Max(U(member + 4 + 2 * pointerSize), 1);
        }

        private string Str(int at) => at == 0 ? null : Encoding.UTF8.GetString(data, at, Array.IndexOf(data, (byte)0, at) - at);

        private int U(int at) => BitConverter.ToInt32(data, at);

        private float F(int at) => BitConverter.ToSingle(data, at);
    }
}

namespace LSLib.Granny.Model
{
    public class Root
    {
        public List<Mesh> Meshes = new List<Mesh>();
        public uint Tag;

        /// <summary>
        /// In this stub PostLoad only stores the tag, while LSLib's PostLoad also processes the
        /// loaded objects.
        /// </summary>
        public void PostLoad(uint tag)
        {
            Tag = tag;
        }
    }

    public class Mesh
    {
        public string Name;
        public VertexData PrimaryVertexData;
    }

    public class VertexData
    {
        public List<Vertex> Vertices = new List<Vertex>();

        // Drops each vertex whose position repeats an earlier one, keeping the first.
        public void Deduplicate()
        {
            var seen = new HashSet<Vector3>();
            Vertices = Vertices.Where(vertex => seen.Add(vertex.Position)).ToList();
        }
    }

    public class Vertex
    {
        public Vector3 Position;
    }
}
