-- Custom callsbyDate query for the PostgreSQL stand-in: the built-in Avaya split query in PostgreSQL.
SELECT row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' AS timestamp,
    CAST(split AS bigint) AS tag1,
    abncalls AS abandon
FROM hsplit
WHERE row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' >= ? AND
    row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' <= ?
ORDER BY row_date, starttime
