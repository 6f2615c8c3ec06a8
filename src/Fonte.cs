/*
 * Names where a model's files come from: an existing file at the path is treated as a zip, and
 * anything else as a folder. Abrir and Fechar reference-count one shared open archive. Tem and
 * Bytes use that archive while it is open, and otherwise open a temporary one per call. Texturas
 * caches loaded textures by key.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;

namespace Trophy3D
{
    // De onde vêm os arquivos de um modelo: uma pasta ou um .zip.
    internal class Fonte
    {
        public readonly string Caminho;
        public readonly bool Zip;
        private ZipArchive aberto;
        private int usos;
        public readonly Dictionary<string, Texture2D> Texturas = new Dictionary<string, Texture2D>();

        public Fonte(string caminho)
        {
            Caminho = caminho;
            Zip = File.Exists(caminho);
        }

        public string Nome => Path.GetFileName(Caminho);

        public void Abrir()
        {
            if (!Zip) return;
            // Only the first Abrir opens the archive; every Abrir needs a matching Fechar. A failed
            // open is not counted, so the next Abrir tries again.
            if (usos == 0) aberto = ZipFile.OpenRead(Caminho);
            usos++;
        }

        public void Fechar()
        {
            // Extra Fechar calls are ignored rather than driving the count below zero.
            if (!Zip || usos == 0) return;
            if (--usos == 0)
            {
                aberto.Dispose();
                aberto = null;
            }
        }

        public void FecharTudo()
        {
            // Drops every outstanding use at once, whatever the count.
            usos = 0;
            aberto?.Dispose();
            aberto = null;
        }

        public bool Tem(string n)
        {
            if (!Zip) return File.Exists(Path.Combine(Caminho, n));
            if (aberto != null) return aberto.GetEntry(n) != null;
            using (ZipArchive z = ZipFile.OpenRead(Caminho))
                return z.GetEntry(n) != null;
        }

        public byte[] Bytes(string n)
        {
            if (!Zip)
            {
                string arq = Path.Combine(Caminho, n);
                // A missing folder file gives null, the same as a missing zip entry.
                return File.Exists(arq) ? File.ReadAllBytes(arq) : null;
            }
            if (aberto != null) return Ler(aberto, n);
            using (ZipArchive z = ZipFile.OpenRead(Caminho))
                return Ler(z, n);
        }

        private static byte[] Ler(ZipArchive z, string n)
        {
            ZipArchiveEntry entrada = z.GetEntry(n);
            if (entrada == null) return null;
            // The buffer is sized from the entry. The loop repeats because Read may return fewer
            // bytes than asked, and an early end of stream leaves the remaining bytes zero.
            byte[] buf = new byte[entrada.Length];
            using (Stream s = entrada.Open())
            {
                int lidos = 0;
                int r;
                while (lidos < buf.Length && (r = s.Read(buf, lidos, buf.Length - lidos)) > 0)
                    lidos += r;
            }
            return buf;
        }

        public string Texto(string n)
        {
            byte[] b = Bytes(n);
            return b != null ? Encoding.UTF8.GetString(b) : null;
        }
    }
}
