/*
 * Plain data holders for one part of a model and for one material's settings. ShaderTaca.Criar
 * reads the material's Nome and Tex fields; the string fields hold file names.
 */
using UnityEngine;

namespace Trophy3D
{
    // Uma peça do modelo: um .mesh com seu material e a âncora em que se prende.
    internal class Parte
    {
        public string Nome;
        public string Arquivo;
        public Mesh Malha;
        public Vector3 Posicao;
        public Vector3 Rotacao;
        /// <summary>
        /// A new part anchors to "scene" and is shown unless changed.
        /// </summary>
        public string Ancora = "scene";
        public bool Mostrar = true;
    }

    internal class Material3D
    {
        public string Nome;
        public string BaseMap;
        public string Mos;
        public string Normals;
        public string TeamLogo;
        public bool Recorte;
        public Texture2D TexBase;
        public Texture2D TexMos;
        public Texture2D TexNormals;
    }
}
