// Stand-in for the Collada141 library (XmlSerializer classes for the COLLADA 1.4.1 schema): the
// elements and attributes the project's loader reads, as properties (the loader walks them by
// reflection to index every element by id). Elements not declared here are skipped when reading.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;

namespace Collada141
{
    public class COLLADA
    {
        public const string Namespace = "http://www.collada.org/2005/11/COLLADASchema";

        [XmlAttribute] public string version { get; set; }

        public asset asset { get; set; }

        /// <summary>
        /// Unlike the library, only these six library kinds are declared here, so library_lights,
        /// library_cameras or library_controllers elements are dropped when reading.
        /// </summary>
        [XmlElement("library_geometries", typeof(library_geometries))]
        [XmlElement("library_visual_scenes", typeof(library_visual_scenes))]
        [XmlElement("library_nodes", typeof(library_nodes))]
        [XmlElement("library_materials", typeof(library_materials))]
        [XmlElement("library_effects", typeof(library_effects))]
        [XmlElement("library_images", typeof(library_images))]
        public object[] Items { get; set; }

        /// <summary>
        /// Reads a COLLADA 1.4.1 document from a file.
        /// </summary>
        public static COLLADA Load(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(COLLADA), Namespace);
            using (FileStream stream = File.OpenRead(fileName))
            {
                return (COLLADA)serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Parses a whitespace separated list of integers.
        /// </summary>
        public static int[] ConvertIntArray(string text)
        {
            string[] parts = Split(text);
            int[] result = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                result[i] = int.Parse(parts[i], CultureInfo.InvariantCulture);
            return result;
        }

        internal static double[] ConvertDoubleArray(string text)
        {
            string[] parts = Split(text);
            double[] result = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                result[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            return result;
        }

        static string[] Split(string text)
        {
            if (text == null)
                return new string[0];
            return text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    /// <summary>
    /// A whitespace separated list of numbers held as element text.
    /// </summary>
    public abstract class DoubleList
    {
        string _text;
        double[] _values;

        [XmlText]
        public string _Text
        {
            get { return _text; }
            set { _text = value; _values = null; }
        }

        [XmlIgnore]
        public double[] Values
        {
            get
            {
                if (_values == null)
                    _values = COLLADA.ConvertDoubleArray(_text);
                return _values;
            }
        }
    }

    public class asset
    {
        public assetUnit unit { get; set; }
        public string up_axis { get; set; }
    }

    public class assetUnit
    {
        [XmlAttribute] public double meter { get; set; } = 1.0;
        [XmlAttribute] public string name { get; set; }
    }

    public class library_geometries
    {
        [XmlElement("geometry")] public geometry[] geometry { get; set; }
    }

    public class geometry
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlElement("mesh", typeof(mesh))] public object Item { get; set; }
    }

    public class mesh
    {
        [XmlElement("source")] public source[] source { get; set; }
        public vertices vertices { get; set; }
        /// <summary>
        /// The library also maps polylist, polygons, lines, tristrips and trifans here. This stub
        /// maps only triangles, so a mesh built from the other kinds reads with no primitives.
        /// </summary>
        [XmlElement("triangles", typeof(triangles))] public object[] Items { get; set; }
    }

    public class source
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlElement("float_array", typeof(float_array))] public object Item { get; set; }
        public sourceTechnique_common technique_common { get; set; }
    }

    public class float_array : DoubleList
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public uint count { get; set; }
    }

    public class sourceTechnique_common
    {
        public accessor accessor { get; set; }
    }

    public class accessor
    {
        [XmlAttribute] public string source { get; set; }
        [XmlAttribute] public uint count { get; set; }
        [XmlAttribute] public uint offset { get; set; }
        [XmlAttribute] public uint stride { get; set; } = 1;
    }

    public class vertices
    {
        [XmlAttribute] public string id { get; set; }
        [XmlElement("input")] public InputLocal[] input { get; set; }
    }

    public class InputLocal
    {
        [XmlAttribute] public string semantic { get; set; }
        [XmlAttribute] public string source { get; set; }
    }

    public class InputLocalOffset
    {
        [XmlAttribute] public uint offset { get; set; }
        [XmlAttribute] public string semantic { get; set; }
        [XmlAttribute] public string source { get; set; }
        [XmlAttribute] public uint set { get; set; }
    }

    public class triangles
    {
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public uint count { get; set; }
        [XmlAttribute] public string material { get; set; }
        [XmlElement("input")] public InputLocalOffset[] input { get; set; }
        public string p { get; set; }
    }

    public class library_visual_scenes
    {
        [XmlElement("visual_scene")] public visual_scene[] visual_scene { get; set; }
    }

    public class visual_scene
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlElement("node")] public node[] node { get; set; }
    }

    public class library_nodes
    {
        [XmlAttribute] public string id { get; set; }
        [XmlElement("node")] public node[] node { get; set; }
    }

    public class node
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public string sid { get; set; }
        [XmlElement("matrix", typeof(matrix))] public object[] Items { get; set; }
        [XmlElement("instance_geometry")] public instance_geometry[] instance_geometry { get; set; }
        [XmlElement("instance_node")] public InstanceWithExtra[] instance_node { get; set; }
        [XmlElement("node")] public node[] node1 { get; set; }
    }

    public class matrix : DoubleList
    {
        [XmlAttribute] public string sid { get; set; }
    }

    public class InstanceWithExtra
    {
        [XmlAttribute] public string url { get; set; }
        [XmlAttribute] public string name { get; set; }
    }

    public class instance_geometry
    {
        [XmlAttribute] public string url { get; set; }
        [XmlAttribute] public string name { get; set; }
        public bind_material bind_material { get; set; }
    }

    public class bind_material
    {
        [XmlArray("technique_common")]
        [XmlArrayItem("instance_material", IsNullable = false)]
        public instance_material[] technique_common { get; set; }
    }

    public class instance_material
    {
        [XmlAttribute] public string symbol { get; set; }
        [XmlAttribute] public string target { get; set; }
    }

    public class library_materials
    {
        [XmlElement("material")] public material[] material { get; set; }
    }

    public class material
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        public instance_effect instance_effect { get; set; }
    }

    public class instance_effect
    {
        [XmlAttribute] public string url { get; set; }
    }

    public class library_effects
    {
        [XmlElement("effect")] public effect[] effect { get; set; }
    }

    public class effect
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlElement("profile_COMMON")] public effectFx_profile_abstractProfile_COMMON[] Items { get; set; }
    }

    public class effectFx_profile_abstractProfile_COMMON
    {
        [XmlAttribute] public string id { get; set; }
        [XmlElement("image", typeof(image))]
        [XmlElement("newparam", typeof(common_newparam_type))]
        public object[] Items { get; set; }
        public effectFx_profile_abstractProfile_COMMONTechnique technique { get; set; }
        [XmlElement("extra")] public extra[] extra { get; set; }
    }

    public class effectFx_profile_abstractProfile_COMMONTechnique
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string sid { get; set; }
        [XmlElement("constant", typeof(effectFx_profile_abstractProfile_COMMONTechniqueConstant))]
        [XmlElement("lambert", typeof(effectFx_profile_abstractProfile_COMMONTechniqueLambert))]
        [XmlElement("phong", typeof(effectFx_profile_abstractProfile_COMMONTechniquePhong))]
        public object Item { get; set; }
    }

    public class effectFx_profile_abstractProfile_COMMONTechniqueConstant
    {
        public common_color_or_texture_type transparent { get; set; }
    }

    public class effectFx_profile_abstractProfile_COMMONTechniqueLambert
    {
        public common_color_or_texture_type diffuse { get; set; }
        public common_color_or_texture_type transparent { get; set; }
    }

    public class effectFx_profile_abstractProfile_COMMONTechniquePhong
    {
        public common_color_or_texture_type diffuse { get; set; }
        public common_color_or_texture_type transparent { get; set; }
    }

    public class common_color_or_texture_type
    {
        [XmlElement("color", typeof(common_color_or_texture_typeColor))]
        [XmlElement("texture", typeof(common_color_or_texture_typeTexture))]
        public object Item { get; set; }
    }

    public class common_color_or_texture_typeColor : DoubleList
    {
        [XmlAttribute] public string sid { get; set; }
    }

    public class common_color_or_texture_typeTexture
    {
        [XmlAttribute] public string texture { get; set; }
        [XmlAttribute] public string texcoord { get; set; }
    }

    public class common_newparam_type
    {
        [XmlAttribute] public string sid { get; set; }
        [XmlElement("surface", typeof(fx_surface_common))] public object Item { get; set; }
    }

    public class fx_surface_common
    {
        [XmlAttribute] public string type { get; set; }
        [XmlElement("init_from")] public fx_surface_init_from_common[] init_from { get; set; }
    }

    public class fx_surface_init_from_common
    {
        [XmlText] public string Value { get; set; }
    }

    public class library_images
    {
        [XmlElement("image")] public image[] image { get; set; }
    }

    public class image
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlElement("init_from", typeof(string))] public object Item { get; set; }
    }

    public class extra
    {
        [XmlAttribute] public string id { get; set; }
        [XmlAttribute] public string type { get; set; }
        [XmlElement("technique")] public technique[] technique { get; set; }
    }

    public class technique
    {
        [XmlAttribute] public string profile { get; set; }
    }
}
