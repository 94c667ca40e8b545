/*
 * Tests GetNextSequence, which hands out values for a name from a pool refilled from the
 * VALRELIO_SEQUENCE table. The stored VALUE is the highest number reserved so far. A new name
 * starts at 100001, blocks take several numbers at once, RemoveSequence resets the name, and a
 * count below one throws.
 */
using System;
using System.Linq;
using Xunit;

namespace VALRELIO.Runtime.DataService.Tests
{
    /// <summary>
    /// config/datasource.config把序列池大小设为5
    /// </summary>
    public class SequenceTests
    {
        /// <summary>
        /// Returns the stored high-water VALUE for the name, or null once the row is removed.
        /// </summary>
        private static object StoredValue(string name)
        {
            return GSqlDataAccess.SelectScalar("default", "select VALUE from VALRELIO_SEQUENCE where NAME = :Name", new DataParameter(":Name", name));
        }

        [Fact]
        public void SingleValuesContinueAcrossRefillsAndRestartAfterRemoval()
        {
            GSqlDataAccess.RemoveSequence("SEQ_SINGLE");
            // With a pool of 5, twelve calls reserve 100001-100005, 100006-100010 and
            // 100011-100015. They return 100001-100012, and 100015 is stored.
            long[] values = Enumerable.Range(0, 12).Select(i => GSqlDataAccess.GetNextSequence("SEQ_SINGLE")).ToArray();

            Assert.Equal(Enumerable.Range(100001, 12).Select(i => (long)i), values);
            Assert.Equal(100015L, StoredValue("SEQ_SINGLE"));

            // Removing the name deletes its row and discards the reserved numbers, so the next
            // value starts over at 100001.
            GSqlDataAccess.RemoveSequence("SEQ_SINGLE");
            Assert.Null(StoredValue("SEQ_SINGLE"));
            Assert.Equal(100001, GSqlDataAccess.GetNextSequence("SEQ_SINGLE"));
        }

        [Fact]
        public void BlockOnNewSequenceReturnsItsLowestValueAndIsNotHandedOutAgain()
        {
            GSqlDataAccess.RemoveSequence("SEQ_BLOCK");
            // A block of 3 on a new name returns its lowest value, 100001, and stores 100003. The
            // next single value continues at 100004 instead of reusing the block.
            Assert.Equal(100001, GSqlDataAccess.GetNextSequence("SEQ_BLOCK", 3));
            Assert.Equal(100003L, StoredValue("SEQ_BLOCK"));
            Assert.Equal(100004, GSqlDataAccess.GetNextSequence("SEQ_BLOCK"));
            Assert.Equal(100005, GSqlDataAccess.GetNextSequence("SEQ_BLOCK", 2));
        }

        [Fact]
        public void RefillContinuesAfterAnotherProcessAdvancedTheTable()
        {
            GSqlDataAccess.RemoveSequence("SEQ_SHARED");
            for (int i = 0; i < 5; i++)
            {
                GSqlDataAccess.GetNextSequence("SEQ_SHARED");
            }
            // Five calls used up the first pool. Another writer then moves VALUE to 200000, so the
            // refill reserves 200001-200005 from the stored value.
            GSqlDataAccess.ExecuteNonQuery("default", "update VALRELIO_SEQUENCE set VALUE = 200000 where NAME = 'SEQ_SHARED'");

            Assert.Equal(200001, GSqlDataAccess.GetNextSequence("SEQ_SHARED"));
            Assert.Equal(200005L, StoredValue("SEQ_SHARED"));
        }

        [Fact]
        public void CountBelowOneThrows()
        {
            // A count of 0 throws a plain Exception.
            Assert.Throws<Exception>(() => GSqlDataAccess.GetNextSequence("SEQ_ERROR", 0));
        }
    }
}
