/*
 * Resolves the effective Rights of a user profile and caches them per profile number. The cache
 * loader reads the profile's own rights and program type, ORs in the rights of every
 * non-quarantined group containing the profile, then ANDs the result with the licence's master
 * rights for that program type. Both GetCacheRights overloads return early for a missing profile
 * or for profile 16384, before reaching the cache.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using IOLicence;
using LoadResources;


namespace norroZo.Right
{
    public static class MetierParametreRight
    {
        /// <summary>
        /// Gets or creates the shared cache named "droits", keyed by the profile number as a
        /// string; the trailing names are the three tables the loader reads.
        /// </summary>
        public static UCache<string, Rights> GetCacheRights(UCacheStore cacheStore)
        {
            return cacheStore.GetOrCreate<string, Rights>(() => new USingleCache<string, Rights>(
                "droits",
                (ContexteMetier c, string k) => {
                    using (c.Doing("Chargement des droits du profil n°{0}", k))
                    {
                        Rights rights = null;
                        TokenKind tk = TokenKind.Undefined;
                        // Single quotes are doubled so the key stays inside the SQL string
                        // literal; a null key stays null.
                        string kSql = k == null ? null : k.Replace("'", "''");
                        c.SQLReader(String.Format("SELECT rights, type_prog FROM profil WHERE no_profil = '{0}'", kSql), (r) =>
                        {
                            rights = Rights.FromString(r.DataReader.GetString(0), false);
                            tk = (TokenKind)r.DataReader.GetValue(1);
                        });

                        // When no row matched, rights is still null, so an unknown profile throws
                        // here.
                        if (rights == null)
                            throw new LException("Profil n°{0} non trouvé !", k);

                        // Groups that are quarantined or whose rights are '*' are skipped; the
                        // WHERE on gp also drops composition rows with no matching group.
                        c.SQLReader(
                            String.Format("SELECT gp.rights "
                                + "FROM groupe_profils_composition gpc "
                                + "LEFT JOIN groupe_profils AS gp ON (gp.no_groupe_profils = gpc.no_groupe_profils) "
                                + "WHERE gp.quarantaine = 0 AND gpc.no_profil = '{0}' and gp.rights <> '*'", kSql), (r) =>
                            {
                                rights.LogicalOr(Rights.FromString(r.DataReader.GetString(0), false));
                            });

                        // Because this mask is applied last, no profile or group can hold a right
                        // beyond what the licence grants for its program type.
                        rights.LogicalAnd(OriginalToken.GetMasterRights(c.IOLicence, tk));

                        return rights;
                    }
                },
                "profil", "groupe_profils", "groupe_profils_composition"));
        }

        public static Rights GetCacheRights (ContexteMetier ctx, long? NoProfil)
        {
            if (NoProfil == null) return new Rights (false);
            switch ((long)NoProfil)
            {
                case 16384:
                    return new Rights(true);
                default:
                    return MetierParametreRight.GetCacheRights(ctx.CacheStore).Fetch(ctx, NoProfil.ToString());
            }
        }

        public static Rights GetCacheRights (ContexteMetier ctx, string NoProfil)
        {
            if (NoProfil == "" || NoProfil == null) return new Rights(false);
            switch (NoProfil)
            {
                case "16384":
                    return new Rights(true);
                default:
                    return MetierParametreRight.GetCacheRights(ctx.CacheStore).Fetch(ctx, NoProfil);
            }
        }
    }
}
