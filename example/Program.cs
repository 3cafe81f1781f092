using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ESS.Mongo.Entities;
using ESS.Mongo.Repositories;

namespace ESS.Mongo.Example
{
    /// <summary>
    /// A caller's part: creates the repositories, which read App.config, and calls each job once on
    /// documents of members 1 and 2, printing what comes back.
    /// </summary>
    public class Program
    {
        public static async Task Main()
        {
            var artikel = new ArtikelRepository();
            var a = await artikel.Create(new Artikel { Judul = "Berita A", MemberID = 1, CreatedDate = new DateTime(2026, 1, 5) });
            Show("Create", a.Id);
            var more = new List<Artikel>
            {
                new Artikel { Judul = "Berita B", MemberID = 1, CreatedDate = new DateTime(2026, 2, 5) },
                new Artikel { Judul = "Berita C", MemberID = 2 },
            };
            await artikel.CreateMulti(more);
            Show("CreateMulti", more[0].Id, more[1].Id);
            Show("GetById, member 1", (await artikel.GetById(a.Id, 1))?.Judul);
            Show("GetById, member 2", (await artikel.GetById(a.Id, 2))?.Judul);
            var page = artikel.GetPaged(x => x.MemberID == 1, 1, 0, 10, out var total, out var filtered);
            Show($"GetPaged: total {total}, filtered {filtered}", page.Select(x => x.Judul).ToArray());
            await artikel.Update(a.Id, new Artikel { Id = a.Id, Judul = "Berita A2", MemberID = 1 });
            Show("Update", (await artikel.GetById(a.Id)).Judul);
            Show("Delete", await artikel.Delete(more[0].Id));
            Show("GetAll", (await artikel.GetAll()).Select(x => x.Judul).ToArray());

            var paket = new DisplayPaketRepository();
            var p = await paket.Create(new DisplayPaket { NamaPaket = "Hemat", MemberID = 1, StatusId = 1 });
            Show("Create", p.Id);
            var morePaket = new List<DisplayPaket>
            {
                new DisplayPaket { NamaPaket = "Lengkap", MemberID = 1, StatusId = 1, CreatedDate = new DateTime(2026, 2, 5) },
                new DisplayPaket { NamaPaket = "Draf", MemberID = 1 },
            };
            await paket.CreateMulti(morePaket);
            Show("CreateMulti", morePaket[0].Id, morePaket[1].Id);
            Show("GetById, member 1", (await paket.GetById(p.Id, 1))?.NamaPaket);
            Show("GetById, member 2", (await paket.GetById(p.Id, 2))?.NamaPaket);
            var active = paket.GetPaged(x => x.MemberID == 1 && x.StatusId == 1, 1, 0, 10, out total, out filtered);
            Show($"GetPaged, status 1: total {total}, filtered {filtered}", active.Select(x => x.NamaPaket).ToArray());
            await paket.Update(p.Id, new DisplayPaket { Id = p.Id, NamaPaket = "Hemat Plus", MemberID = 1 });
            Show("Update", (await paket.GetById(p.Id)).NamaPaket);
            Show("Delete", await paket.Delete(morePaket[1].Id));
            Show("GetAll", (await paket.GetAll()).Select(x => x.NamaPaket).ToArray());
        }

        private static void Show(string call, params object[] values) =>
            Console.WriteLine($"{call}: {string.Join(", ", values.Select(v => v ?? "null"))}");
    }
}
