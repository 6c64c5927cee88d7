-- Custom callsByDateAgent query for the PostgreSQL stand-in: the built-in Avaya agent query in PostgreSQL.
SELECT row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' AS timestamp,
    logid AS agent,
    CAST(split AS bigint) AS tag1,
    acdcalls AS noc,
    1000 * i_acdtime AS talk,
    1000 * ti_auxtime AS wrap
FROM hagent
WHERE row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' >= ? AND
    row_date + starttime / 100 * interval '1 hour' + starttime % 100 * interval '1 minute' <= ?
ORDER BY row_date, starttime
