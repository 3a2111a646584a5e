/*
 * Holds three in-place integer sorts over the half-open range [bgn, end): shell sort, insertion
 * sort and quick sort. test shell-sorts a fixed seven-element array and prints each value to the
 * console.
 */
using System;

namespace DRATARO.Utils
{
    class Test
    {
        public void test()
        {
            int[] arr = {5,1,4,6,3,2,7 };
            shellSort(arr, 0, 7);
            foreach(int a in arr)
            {
                Console.WriteLine(a);
            }
        }

        /// <summary>
        /// The gap starts at half the length and halves down to 1, and for each gap every chain of
        /// elements g apart is insertion-sorted. Example: {5,1,4,6,3,2,7} with gap 3 swaps only 4
        /// and 2, giving {5,1,2,6,3,4,7}, and gap 1 then finishes the sort.
        /// </summary>
        private void shellSort(int[] arr, int bgn, int end)
        {
            for (int g = (end - bgn) / 2; g > 0; g /= 2)
            {
                for (int i = bgn; i < g; i++)
                {
                    int j = i + g;
                    for (; j < end; j += g)        /* 插入 */
                    {
                        int k = j - g;
                        // Scans back for the first element not greater than arr[j], so equal
                        // values keep their order; if none is found, k ends one gap below the
                        // chain start and the value goes to the chain's first slot.
                        for (; k >= i; k -= g)     /* 查找 */
                        {
                            if (arr[k] <= arr[j])
                            {
                                break;
                            }
                        }
                        if (k != j - g)
                        {
                            int val = arr[j];
                            for (int m = j; m > k + g; m -= g)
                            {
                                arr[m] = arr[m - g];
                            }
                            arr[k + g] = val;
                        }
                    }
                }
            }
        }
       /// <summary>
       /// Same scheme with gap 1: shifts the larger run one place right and puts arr[i] after the
       /// last element not greater than it, or at bgn.
       /// </summary>
       private void insertSort(int[] arr, int bgn, int end)
        {
            for (int i = bgn + 1; i < end; i++)
            {
                int j = i - 1;
                for (; j >= bgn; j--)
                {
                    if (arr[j] <= arr[i])
                    {
                        break;
                    }
                }
                if (j != i - 1)
                {
                    int val = arr[i];
                    for (int m = i; m > j + 1; m--)
                    {
                        arr[m] = arr[m - 1];
                    }
                    arr[j + 1] = val;
                }
            }
        }


        /// <summary>
        /// Takes arr[bgn] as pivot and fills holes: from the right, the first value below the pivot
        /// fills the hole at i; from the left, the first value not below it fills the hole at j.
        /// When i meets j the pivot lands there, equal values end on its right, and both sides
        /// recurse; ranges of 0 or 1 element return at once.
        /// </summary>
        private void quickSort(int[] arr, int bgn, int end)
        {
            if (bgn >= end - 1)
            {
                return;
            }

            int i = bgn;
            int j = end - 1;
            int val = arr[i];
            while (i < j)
            {
                while (i < j)
                {
                    if (arr[j] < val)
                    {
                        arr[i++] = arr[j];
                        break;
                    }
                    j--;
                }
                while (i < j)
                {
                    if (arr[i] >= val)
                    {
                        arr[j--] = arr[i];
                        break;
                    }
                    i++;
                }
            }
            arr[i] = val;
            quickSort(arr, bgn, i);
            quickSort(arr, j + 1, end);
        }
    }
}
