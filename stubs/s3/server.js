// Local S3 stand-in for Amazon S3 (stand-in, not the real service): starts the npm package
// @20minutes/s3rver on 127.0.0.1:4568 with the bucket "resources", keeping objects in the folder
// given as the first argument. Its access key and secret are both S3RVER.
const S3rver = require('@20minutes/s3rver');

new S3rver({
    address: '127.0.0.1',
    port: 4568,
    directory: process.argv[2],
    configureBuckets: [{ name: 'resources' }],
    // s3rver signs a bucket listing's path without the trailing slash that AWSSDK.S3 sends and
    // signs, so those well-formed signatures would be refused.
    allowMismatchedSignatures: true,
}).run((error) => {
    if (error) throw error;
});
