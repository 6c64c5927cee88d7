-- Custom calls query for the PostgreSQL stand-in: the built-in Genesis one in PostgreSQL, at most
-- SqlQueries.CallsLimit rows.
SELECT ce.callid, cs.stamp AS timestamp,
    CAST(1000 * ce.seldisc AS int) AS wrap,
    CAST(1000 * ce.seltalk AS int) AS talk,
    CASE WHEN c.clientnumber ~ '^[0-9]+$' THEN CAST(c.clientnumber AS bigint) END AS tag1,
    CASE WHEN c.billingcode ~ '^[0-9]+$' THEN CAST(c.billingcode AS bigint) END AS tag2,
    c.skill AS tag3,
    CASE WHEN ce.agtid IS NOT NULL AND ce.kind IN (1, 2) AND ce.seltalk = 0 AND ce.compcode = 3 THEN 1
        WHEN ce.compcode = 2 THEN 1
        ELSE 0 END AS abandons
FROM statcallend ce
JOIN statcallstart cs ON cs.callid = ce.callid
JOIN cltclients c ON c.cltid = ce.cltid
WHERE ce.kind IN (1, 2, 3, 4, 20, 21) AND ce.callid > ?
ORDER BY ce.callid
LIMIT 500
