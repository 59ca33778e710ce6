/*
 * Reads a profile's rights through MetierParametreRight.GetCacheRights, after the static
 * constructor seeds profiles and group memberships. Profile 5 is linked to three groups whose own
 * right strings the licence still reduces to none, while profile 16384 gets every right without
 * being seeded. Missing ids give no rights, and unknown ids throw. Rights fetched once are kept in
 * the context, so a fresh context rereads the database.
 */
using LoadResources;
using norroZo.Right;
using RepGestionBase;
using RepMetier;
using Xunit;

namespace Tests
{
    public class MetierParametreRightTests
    {
        static MetierParametreRightTests()
        {
            // Profile 5 belongs to groups 1, 2 and 3 and profile 7 to none. Group 3's "*" string
            // and group 2's extra column still give "0000" for profile 5.
            Base.Sql(@"INSERT INTO profil VALUES (5, '1001', 0), (7, '1', 0);
INSERT INTO groupe_profils VALUES (1, '0110', 0), (2, '1111', 1), (3, '*', 0);
INSERT INTO groupe_profils_composition VALUES (1, 5), (2, 5), (3, 5);");
        }

        [Fact]
        public void ProfileWithGroups_IsBoundByTheLicence_WhichGrantsNone()
        {
            Assert.Equal("0000", MetierParametreRight.GetCacheRights(Base.Contexte(), (long?)5).ToString());
        }

        [Fact]
        public void NoProfile_HasNoRights_AndProfile16384_HasThemAll()
        {
            ContexteMetier ctx = Base.Contexte();
            Assert.False(MetierParametreRight.GetCacheRights(ctx, (long?)null)[0]);
            Assert.False(MetierParametreRight.GetCacheRights(ctx, "")[0]);
            Assert.False(MetierParametreRight.GetCacheRights(ctx, (string)null)[0]);
            // Profile 16384 is not seeded, yet every index, 99 included, is true. Null and empty
            // ids return rights that are all false instead of throwing.
            Assert.True(MetierParametreRight.GetCacheRights(ctx, (long?)16384)[0]);
            Assert.True(MetierParametreRight.GetCacheRights(ctx, "16384")[99]);
        }

        [Fact]
        public void UnknownProfile_IsAnError()
        {
            Assert.Equal("Profil n°99 non trouvé !", Assert.Throws<LException>(() => MetierParametreRight.GetCacheRights(Base.Contexte(), "99")).Message);
        }

        [Fact]
        public void SecondFetch_IsServedFromTheContextsCache()
        {
            ContexteMetier ctx = Base.Contexte();
            Rights rights = MetierParametreRight.GetCacheRights(ctx, (long?)7);
            // After the row is deleted, the same context returns the very object it cached, while
            // a new context rereads the database and throws.
            Base.Sql("DELETE FROM profil WHERE no_profil = 7");

            Assert.Same(rights, MetierParametreRight.GetCacheRights(ctx, "7"));
            Assert.Throws<LException>(() => MetierParametreRight.GetCacheRights(Base.Contexte(), "7"));
        }
    }
}
